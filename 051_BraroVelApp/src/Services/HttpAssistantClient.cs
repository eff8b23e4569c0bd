/*
 * Talks to the assistant endpoints on the server. StatusAsync and AskAsync send the current
 * license's install ID and key with each call. They turn the JSON response into AssistantStatus or
 * AssistantReply, reading quota through Quota and credit through CreditApi.Parse. As a side
 * effect, every response that carries credit updates CreditApi.Last. Without a license,
 * StatusAsync returns null and AskAsync returns an "unauthorized" reply; neither sends anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>The assistant on the server: it reads the form and the conversation and proposes values.</summary>
    public class HttpAssistantClient : IAssistantClient
    {
        /// <summary>
        /// Reports only whether the server is configured, and makes no request.
        /// </summary>
        public bool IsConnected { get { return EpServer.Configured; } }

        public async Task<AssistantStatus> StatusAsync()
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return null;
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/assistant/status", new { installId = l.InstallId, licenseKey = l.LicenseKey }, 2, false);
            // A response without a JSON body gives null, so callers cannot tell it apart from
            // having no license.
            if (resp.Json == null) return null;
            return new AssistantStatus
            {
                Enabled = resp.Success && (bool?)resp.Json["enabled"] != false,
                NeedsPro = (bool?)resp.Json["needsPro"] == true,
                Quota = Quota(resp.Json["quota"] as JObject),
                Credit = CreditApi.Parse(resp.Json["credit"] as JObject),
                Message = resp.Success ? (string)resp.Json["message"] : resp.Message,
            };
        }

        public async Task<AssistantReply> AskAsync(string formTitle, string pack, IList<AssistantField> fields,
            IList<AssistantMessage> messages, IList<AssistantImage> images)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return new AssistantReply { ErrorCode = "unauthorized", Text = "ابتدا ثبت\u200Cنام کنید." };
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/assistant/ask", new
            {
                installId = l.InstallId, licenseKey = l.LicenseKey, formTitle, pack, fields, messages, images,
            }, 1, true);
            // The error code comes from the server's own code when it has one. Otherwise it is
            // "offline", or "http_" plus the status, so a status of 500 gives "http_500".
            if (!resp.Success) return new AssistantReply { ErrorCode = resp.Error ?? (resp.IsOffline ? "offline" : "http_" + resp.Status), Text = resp.Message };
            var j = resp.Json;
            var reply = new AssistantReply
            {
                Ok = true, Text = (string)j["text"], ChargedToman = (double?)j["chargedToman"] ?? 0,
                Credit = CreditApi.Parse(j["credit"] as JObject), Quota = Quota(j["quota"] as JObject), Applied = (bool?)j["applied"],
            };
            // Entries that are not objects are skipped. Value is null when "value" is absent, and
            // otherwise it is converted to a plain object.
            reply.Proposals.AddRange(((j["proposals"] as JArray) ?? new JArray()).OfType<JObject>().Select(p => new AssistantProposal
            {
                Key = (string)p["key"], Label = (string)p["label"], Value = p["value"]?.ToObject<object>(), Reason = (string)p["reason"], Status = (string)p["status"],
            }));
            return reply;
        }

        /// <summary>
        /// Returns null when there is no quota object. Missing counters become 0.
        /// </summary>
        private static AssistantQuota Quota(JObject q)
        {
            return q == null ? null : new AssistantQuota
            {
                MessagesUsed = (int?)q["messagesUsed"] ?? 0, MessagesLimit = (int?)q["messagesLimit"] ?? 0,
                ImagesUsed = (int?)q["imagesUsed"] ?? 0, ImagesLimit = (int?)q["imagesLimit"] ?? 0,
            };
        }
    }
}
