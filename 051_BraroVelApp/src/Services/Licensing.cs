/*
 * Models the license record and the client contract for obtaining it, with an offline client and
 * encrypted local storage. LicenseInfo mixes stored fields with computed JsonIgnore properties:
 * IsPro and IsBasicPaid check expiry, PaidPlan and IsPaid combine plan rules, and TierTitle picks
 * the display name. LocalLicenseClient issues a free license without any network call.
 * LicenseStore saves and loads the record with DPAPI for the current Windows user and rejects a
 * record whose InstallId differs from the current install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    public class LicenseInfo
    {
        public string InstallId { get; set; }
        public string LicenseKey { get; set; }
        public int Number { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }

        public LicenseTier Tier { get; set; }
        public DateTime? TierUntilUtc { get; set; }
        public DateTime IssuedAtUtc { get; set; }

        public string Plan { get; set; }
        public int PlanSet { get; set; }
        public double QuotaLimit { get; set; }
        public double QuotaUsed { get; set; }
        public double CostChain { get; set; }
        public double CostPack { get; set; }
        public double CostControl { get; set; }
        public double OfflineUnits { get; set; }

        public int TrialDays { get; set; }
        public DateTime? TrialStartUtc { get; set; }
        public DateTime? TrialEndsUtc { get; set; }
        /// <summary>
        /// JsonIgnore members are recomputed from stored fields and never written to the license
        /// file. TrialMode is on for any positive TrialDays.
        /// </summary>
        [JsonIgnore] public bool TrialMode { get { return TrialDays > 0; } }

        public bool BasicEnabled { get; set; }

        /// <summary>
        /// A "pro" plan is checked against PlanGate.ServerNow, and a Fast tier against the local
        /// clock. Both read the same TierUntilUtc date, and no date means no expiry. Example: Plan
        /// "pro" with TierUntilUtc in the past is not pro even if Tier is Fast, because the pro
        /// branch returns first.
        /// </summary>
        [JsonIgnore] public bool IsPro
        {
            get
            {
                if (Plan == "pro") return !ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this);
                if (Tier == LicenseTier.Fast)
                    return !TierUntilUtc.HasValue || TierUntilUtc.Value > DateTime.UtcNow;
                return false;
            }
        }
        public int ProOfflineDays { get; set; }
        public int ProRemindDays { get; set; }
        public bool DeviceMismatch { get; set; }
        public string DeviceMessage { get; set; }
        public bool AssistantEnabled { get; set; }
        public int AssistantDailyMessages { get; set; }
        public PlanPrices Prices { get; set; }
        public PaymentInfo Payment { get; set; }

        /// <summary>
        /// Alias of TierUntilUtc, so the two never hold different dates.
        /// </summary>
        [JsonIgnore] public DateTime? ProUntilUtc { get { return TierUntilUtc; } }
        /// <summary>
        /// Requires PaidPlan, so a basic plan counts only when PlanSet is at least 3, and the
        /// shared expiry date must not have passed.
        /// </summary>
        [JsonIgnore] public bool IsBasicPaid
        {
            get { return PaidPlan && Plan == "basic"
                    && (!ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this)); }
        }
        [JsonIgnore] public bool PaidPlan
        {
            // Example: Plan "basic" with PlanSet 2 is not paid, and with PlanSet 3 it is. "pro"
            // counts here regardless of expiry, which IsPro and IsBasicPaid check separately.
            get { return Plan == "pro" || (Plan == "basic" && PlanSet >= 3); }
        }
        [JsonIgnore] public bool IsPaid
        {
            // A device mismatch cancels paid status even while the plan itself is current.
            get { return !DeviceMismatch && (IsPro || IsBasicPaid); }
        }
        [JsonIgnore] public bool FastStartAllowed { get { return true; } }

        public string TokenPayload { get; set; }
        public string TokenSig { get; set; }
        public string PublicKey { get; set; }
        public DateTime? ServerUtcAtSync { get; set; }
        public DateTime? LocalUtcAtSync { get; set; }

        [JsonIgnore] public bool IsFast { get { return IsPro; } }
        [JsonIgnore] public string TierTitle
        {
            // Pro wins over basic, and a device mismatch always shows the free title.
            get { return IsPro && !DeviceMismatch ? "پلن حرفه‌ای" : (IsBasicPaid && !DeviceMismatch ? "پلن پایه" : "پلن رایگان"); }
        }
        public bool Banned { get; set; }
        public string BanMessage { get; set; }
    }

    public class PlanPrices
    {
        public double? Monthly { get; set; }
        public double? Yearly { get; set; }
        public double? MonthlyFirst { get; set; }
        public double? YearlyFirst { get; set; }
        public double? BasicMonthly { get; set; }
        public double? BasicYearly { get; set; }
        public double? BasicMonthlyFirst { get; set; }
        public double? BasicYearlyFirst { get; set; }

        public bool FirstEligible { get; set; }
        public bool? FirstUsedOwn { get; set; }
        public string FirstUsedPeriod { get; set; }
        public DateTime? FirstUsedUtc { get; set; }

        public bool PayEnabled { get; set; }
        public string PayInfo { get; set; }
    }

    public class PaymentInfo
    {
        public int Id { get; set; }
        public string Status { get; set; }
        public string Plan { get; set; }
        public string Period { get; set; }
        public double AmountMillion { get; set; }
        public bool FirstTime { get; set; }
        public string Reason { get; set; }
        public DateTime? ProUntilUtc { get; set; }
        public DateTime? DecidedUtc { get; set; }
    }

    public class RegistrationRequest
    {
        public string InstallId { get; set; }
        public string Hwid { get; set; }
        public string DeviceId { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string MachineName { get; set; }
        public string OsVersion { get; set; }
        public string AppVersion { get; set; }
    }

    public class LicenseResult
    {
        public bool Ok { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public bool Unauthorized { get; set; }
        public bool Offline { get; set; }
        public bool Banned { get; set; }

        public LicenseInfo License { get; set; }

        public static LicenseResult Fail(string message, string code = null)
        {
            return new LicenseResult { Ok = false, Message = message, ErrorCode = code };
        }
    }

    public class TierCatalog
    {
        public List<TierOffer> Tiers { get; private set; }
        public TierCatalog() { Tiers = new List<TierOffer>(); }

        public TierOffer Fast
        {
            get
            {
                // Matches the id case-insensitively and returns the first match, or null when no
                // "fast" offer is listed.
                return Tiers.FirstOrDefault(t => string.Equals(t.Id, "fast",
                    StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class TierOffer
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool Available { get; set; }
        public double? PriceToman { get; set; }
    }

    public interface ILicenseClient
    {
        bool IsConnected { get; }
        Task<LicenseResult> RegisterAsync(RegistrationRequest request);
        Task<LicenseResult> RefreshAsync(LicenseInfo current);
        Task<TierCatalog> GetTiersAsync();
    }

    public class LocalLicenseClient : ILicenseClient
    {
        public bool IsConnected { get { return false; } }

        public Task<LicenseResult> RegisterAsync(RegistrationRequest r)
        {
            // The key ends in eight uppercase hex characters from a new GUID, so repeated
            // registrations get different keys.
            string key = "EPL-LOCAL-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Always succeeds with a free-tier license that copies the request's identity fields.
            // No plan or expiry is set, so IsPro and IsPaid are false.
            return Task.FromResult(new LicenseResult
            {
                Ok = true,
                License = new LicenseInfo
                {
                    InstallId = r.InstallId,
                    LicenseKey = key,
                    FullName = r.FullName,
                    Phone = r.Phone,
                    Email = r.Email,
                    Tier = LicenseTier.Free,
                    IssuedAtUtc = DateTime.UtcNow
                }
            });
        }

        public Task<LicenseResult> RefreshAsync(LicenseInfo current)
        {
            // Echoes the current license back unchanged and flagged Offline, so nothing is updated
            // or revoked locally.
            return Task.FromResult(new LicenseResult { Ok = true, Offline = true, License = current });
        }

        public Task<TierCatalog> GetTiersAsync()
        {
            // Returns null rather than an empty catalog, so callers must handle a missing catalog.
            return Task.FromResult<TierCatalog>(null);
        }
    }

    public static class LicenseStore
    {
        /// <summary>
        /// Extra entropy passed to DPAPI on both Protect and Unprotect. Changing it makes existing
        /// license files unreadable, and Load then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("brarovel.license.v1");

        private static string FilePath
        {
            get { return Path.Combine(AppPaths.SharedData, "license.dat"); }
        }

        /// <summary>
        /// Returns null for a missing file, a decryption failure such as a file from another
        /// Windows user, unreadable JSON, or a record whose InstallId does not match this install
        /// by ordinal comparison. No error escapes.
        /// </summary>
        public static LicenseInfo Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                byte[] cipher = File.ReadAllBytes(FilePath);
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                var info = JsonConvert.DeserializeObject<LicenseInfo>(Encoding.UTF8.GetString(plain));
                if (info == null || !string.Equals(info.InstallId, AppPaths.InstallId, StringComparison.Ordinal))
                    return null;
                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike Load and Clear, errors from directory creation, encryption or writing propagate
        /// to the caller. The file is overwritten whole.
        /// </summary>
        public static void Save(LicenseInfo info)
        {
            Directory.CreateDirectory(AppPaths.SharedData);
            byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info));
            byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, cipher);
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }
    }
}
