/*
 * Keeps the assistant's credit as the server last reported it and sends top-up requests. Parse
 * reads a credit JSON object into an AssistantCredit and stores it in the static Last.
 * RefreshAsync and TopUpAsync both end by calling Parse. HttpAssistantClient also calls Parse
 * whenever a reply carries credit, so every response refreshes Last. Views can read Last at once
 * and then wait for a refresh.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>The assistant's credit as the server last sent it, and top-up requests.</summary>
    public static class CreditApi
    {
        /// <summary>
        /// Shared by every caller. It stays null until the first Parse of a non-null object, and
        /// after that it is replaced only by later Parse calls.
        /// </summary>
        public static AssistantCredit Last { get; private set; }

        /// <summary>Reads {balanceToman, estimateToman, messagesLeft, enough, minTopUpToman, payEnabled, payInfo, topUp, history}; null keeps the last.</summary>
        public static AssistantCredit Parse(JObject c)
        {
            // A missing credit object returns the previous value and does not clear it.
            if (c == null) return Last;
            // When topUp is absent or not an object, TopUp stays null. Elsewhere, missing numbers
            // become 0 and Enough and PayEnabled are true only when the server sends true
            // explicitly.
            var t = c["topUp"] as JObject;
            // A missing history gives an empty list, not null. Entries that are not objects are
            // skipped.
            Last = new AssistantCredit
            {
                BalanceToman = (double?)c["balanceToman"] ?? 0,
                EstimateToman = (double?)c["estimateToman"] ?? 0,
                MessagesLeft = (int?)c["messagesLeft"] ?? 0,
                Enough = (bool?)c["enough"] == true,
                MinTopUpToman = (double?)c["minTopUpToman"] ?? 0,
                PayEnabled = (bool?)c["payEnabled"] == true,
                PayInfo = (string)c["payInfo"],
                TopUp = t == null ? null : new CreditTopUp
                {
                    Id = (int?)t["id"] ?? 0, Status = (string)t["status"], AmountToman = (double?)t["amountToman"] ?? 0,
                    CreditedToman = (double?)t["creditedToman"] ?? 0, Reason = (string)t["reason"], DecidedUtc = EpServer.Utc(t["decidedUtc"]),
                },
                History = ((c["history"] as JArray) ?? new JArray()).OfType<JObject>().Select(h => new CreditRow
                {
                    AtUtc = EpServer.Utc(h["atUtc"]), Kind = (string)h["kind"], Toman = (double?)h["toman"] ?? 0, Note = (string)h["note"],
                }).ToList(),
            };
            return Last;
        }

        /// <summary>Asks the server for the credit now.</summary>
        public static async Task<AssistantCredit> RefreshAsync()
        {
            var l = AppServices.CurrentLicense;
            // Without a license no request is sent, and the cached value comes back.
            if (l == null) return Last;
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/credit", new { installId = l.InstallId, licenseKey = l.LicenseKey }, 2, false);
            // A failed request leaves Last unchanged and returns it.
            return resp.Success ? Parse(resp.Json["credit"] as JObject) : Last;
        }

        /// <summary>A top-up receipt; the credit grows once the admin accepts it.</summary>
        public static async Task<Tuple<bool, string>> TopUpAsync(double amountToman, string receipt, string tracking)
        {
            var l = AppServices.CurrentLicense;
            // Fails early without a license and returns a message that asks the user to register.
            if (l == null) return Tuple.Create(false, "ابتدا ثبت\u200Cنام کنید.");
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/credit/topup",
                new { installId = l.InstallId, licenseKey = l.LicenseKey, amountToman, receipt, tracking }, 1, true);
            // On failure the server's message is passed back, and Last is untouched.
            if (!resp.Success) return Tuple.Create(false, resp.Message);
            // Updates Last so the caller can repaint from CreditApi.Last.
            Parse(resp.Json["credit"] as JObject);
            // Falls back to a fixed confirmation when the server sends no message.
            return Tuple.Create(true, (string)resp.Json["message"] ?? "درخواست شارژ ثبت شد و پس از بررسی به اعتبار اضافه می\u200Cشود.");
        }
    }
}
