/*
 * Defines the assistant's data shapes and the HTTP plumbing used by the online service clients.
 * Here IAssistantClient is implemented only by OfflineAssistant, which answers with a fixed
 * Persian notice. EpServer holds a base URL set by Configure and two shared HttpClient instances
 * with different timeouts. SendAsync wraps SendOnceAsync with retries, and every network failure
 * becomes an EpResponse rather than an exception. AssistantCredit formats toman amounts with
 * Persian digits for display, and Utc normalizes server timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    public class AssistantField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public string Unit { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public List<string> Options { get; set; }
        public string Default { get; set; }
        public string Value { get; set; }
        public string Group { get; set; }
        public string Help { get; set; }
    }

    public class AssistantProposal
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public object Value { get; set; }
        public string Reason { get; set; }
        public string Status { get; set; }
    }

    public class AssistantMessage
    {
        public string Role { get; set; }
        public string Text { get; set; }
        public List<AssistantProposal> Proposals { get; set; }
    }

    public class AssistantImage
    {
        public string MediaType { get; set; }
        public string Data { get; set; }
    }

    public class AssistantQuota
    {
        public int MessagesUsed { get; set; }
        public int MessagesLimit { get; set; }
        public int ImagesUsed { get; set; }
        public int ImagesLimit { get; set; }
    }

    public class AssistantCredit
    {
        public double BalanceToman { get; set; }
        public double EstimateToman { get; set; }
        public int MessagesLeft { get; set; }
        public bool Enough { get; set; }
        public double MinTopUpToman { get; set; }
        public bool PayEnabled { get; set; }
        public string PayInfo { get; set; }
        public CreditTopUp TopUp { get; set; }
        public List<CreditRow> History { get; set; }

        /// <summary>
        /// Rounds the absolute amount to a whole number and groups thousands. It then swaps ASCII
        /// digits for Persian ones and commas for the Arabic thousands separator, and a negative
        /// amount gets a Unicode minus in front. Example: -1234.6 rounds to 1235, groups to "1,235"
        /// and prints as "−۱٬۲۳۵ تومان". Math.Round uses banker's rounding, so 2.5 becomes 2.
        /// </summary>
        public static string Toman(double v)
        {
            double r = Math.Round(Math.Abs(v));
            string digits = r.ToString("#,0", CultureInfo.InvariantCulture);
            var sb = new StringBuilder(v < 0 ? "−" : "");
            foreach (char c in digits)
                if (c == ',') sb.Append('٬');
                else if (c >= '0' && c <= '9') sb.Append((char)('۰' + (c - '0')));
                else sb.Append(c);
            return sb + " تومان";
        }

        /// <summary>
        /// The approximate message count is appended only when MessagesLeft is positive; zero or a
        /// negative value shows the balance alone.
        /// </summary>
        public string Line()
        {
            return "اعتبار دستیار: " + Toman(BalanceToman)
                + (MessagesLeft > 0 ? " (حدود " + ChainRunner.Num(MessagesLeft) + " پیام)" : "");
        }
    }

    public class CreditTopUp
    {
        public int Id { get; set; }
        public string Status { get; set; }
        public double AmountToman { get; set; }
        public double CreditedToman { get; set; }
        public string Reason { get; set; }
        public DateTime? DecidedUtc { get; set; }
    }

    public class CreditRow
    {
        public DateTime? AtUtc { get; set; }
        public string Kind { get; set; }
        public double Toman { get; set; }
        public string Note { get; set; }
    }

    public class AssistantReply
    {
        public bool Ok { get; set; }
        public string Text { get; set; }
        public string ErrorCode { get; set; }
        public AssistantCredit Credit { get; set; }
        public double ChargedToman { get; set; }
        public List<AssistantProposal> Proposals { get; set; }
        public AssistantQuota Quota { get; set; }
        public bool? Applied { get; set; }

        /// <summary>
        /// Proposals starts as an empty list, so a reply built here can be iterated without a null
        /// check.
        /// </summary>
        public AssistantReply() { Proposals = new List<AssistantProposal>(); }
    }

    public class AssistantStatus
    {
        public bool Enabled { get; set; }
        public AssistantQuota Quota { get; set; }
        public bool NeedsPro { get; set; }
        public AssistantCredit Credit { get; set; }
        public string Message { get; set; }
    }

    public interface IAssistantClient
    {
        bool IsConnected { get; }
        Task<AssistantStatus> StatusAsync();
        Task<AssistantReply> AskAsync(string formTitle, string pack,
            IList<AssistantField> fields, IList<AssistantMessage> messages,
            IList<AssistantImage> images);
    }

    public class OfflineAssistant : IAssistantClient
    {
        public bool IsConnected { get { return false; } }
        /// <summary>
        /// Returns a completed task holding null rather than a status, so callers must treat null
        /// as no assistant available.
        /// </summary>
        public Task<AssistantStatus> StatusAsync() { return Task.FromResult<AssistantStatus>(null); }
        public Task<AssistantReply> AskAsync(string formTitle, string pack,
            IList<AssistantField> fields, IList<AssistantMessage> messages,
            IList<AssistantImage> images)
        {
            // Reports Ok with a fixed notice and no proposals, whatever fields, messages or images
            // were passed.
            return Task.FromResult(new AssistantReply
            {
                Ok = true,
                Text = "دستیار هنوز به سرور متصل نشده است. به‌زودی در همین بخش دربارهٔ ساختمان از شما پرسش می‌کند و فرم را برای شما پر می‌کند. در حال حاضر فرم با مقادیر پیش‌فرض آیین‌نامه پر شده است و می‌توانید ادامه دهید."
            });
        }
    }

    public static class EpServer
    {
        public const string OfflineMessage =
            "اتصال به سرور برقرار نشد؛ احتمالاً اینترنت قطع است یا سرور موقتاً در دسترس نیست. کمی بعد دوباره تلاش کنید.";

        /// <summary>
        /// Short (25 s) serves ordinary calls and Long (200 s) serves calls made with longWait. A
        /// timeout on either surfaces in SendOnceAsync as a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Short = Make(TimeSpan.FromSeconds(25));
        private static readonly HttpClient Long = Make(TimeSpan.FromSeconds(200));

        public static string BaseUrl { get; private set; }
        public static bool Configured { get { return !string.IsNullOrWhiteSpace(BaseUrl); } }

        public static void Configure(string baseUrl)
        {
            // Trims whitespace and trailing slashes so BaseUrl + path does not double the slash
            // when a path starts with one. Null or blank input leaves Configured false.
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }

        private static HttpClient Make(TimeSpan timeout)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing others. A failure
                // here is ignored, so client creation still succeeds.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
            var c = new HttpClient { Timeout = timeout };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("brarovel/" + AppServices.Version);
            return c;
        }

        /// <summary>
        /// Makes up to attempts tries, and always at least one, stopping at the first response not
        /// marked Transient. It waits 1.5 s before the second try and 4 s before each later one, so
        /// three transient tries spend 5.5 s waiting. The last response is returned either way, and
        /// without a base URL no request is made.
        /// </summary>
        public static async Task<EpResponse> SendAsync(HttpMethod method, string path, object body,
                                                       int attempts = 3, bool longWait = false)
        {
            if (!Configured) return EpResponse.Offline("not_configured");
            EpResponse last = null;
            for (int attempt = 0; attempt < Math.Max(1, attempts); attempt++)
            {
                if (attempt > 0) await Task.Delay(attempt == 1 ? 1500 : 4000).ConfigureAwait(false);
                last = await SendOnceAsync(method, path, body, longWait).ConfigureAwait(false);
                if (!last.Transient) return last;
            }
            return last;
        }

        /// <summary>
        /// Sends one request and reads the whole body as UTF-8. Json is filled only when the body
        /// starts with "{" and parses. Arrays, plain text and broken JSON leave Json null without
        /// throwing, while Status still carries the HTTP code.
        /// </summary>
        private static async Task<EpResponse> SendOnceAsync(HttpMethod method, string path,
                                                            object body, bool longWait)
        {
            try
            {
                using (var req = new HttpRequestMessage(method, BaseUrl + path))
                {
                    // The body is serialized to JSON as UTF-8 without a byte-order mark; a null
                    // body sends no content.
                    if (body != null)
                        req.Content = new StringContent(JsonConvert.SerializeObject(body),
                            new UTF8Encoding(false), "application/json");

                    using (var resp = await (longWait ? Long : Short).SendAsync(req).ConfigureAwait(false))
                    {
                        byte[] raw = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        string txt = Encoding.UTF8.GetString(raw ?? new byte[0]);
                        JObject js = null;
                        try
                        {
                            if (txt.TrimStart().StartsWith("{")) js = JObject.Parse(txt);
                        }
                        catch { }
                        var r = new EpResponse { Status = (int)resp.StatusCode, Json = js };
                        // Only non-JSON error responses are logged, together with the body size; a
                        // JSON body or a 200 returns silently.
                        if (js == null && r.Status != 200)
                            Log(method + " " + path + " → " + r.Status + " (non-JSON, " + raw.Length + " bytes)");
                        return r;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException. Catching it
                // before the general handler maps it to "timeout" rather than "network".
                Log(method + " " + path + " → timeout");
                return EpResponse.Offline("timeout");
            }
            catch (Exception ex)
            {
                Log(method + " " + path + " → " + ex.GetBaseException().Message);
                return EpResponse.Offline("network");
            }
        }

        public static void Log(string line)
        {
            AppLog.Write("server: " + line);
        }

        /// <summary>
        /// Turns a JSON token into a UTC date or null. Null tokens and blank strings give null, and
        /// Date tokens are converted to UTC. Other text is parsed with the invariant culture and
        /// taken as UTC when it has no offset. Unparseable text gives null instead of throwing.
        /// </summary>
        public static DateTime? Utc(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Date) return ((DateTime)t).ToUniversalTime();
            string s = (string)t;
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime dt;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt)) return null;
            return dt;
        }
    }
}
