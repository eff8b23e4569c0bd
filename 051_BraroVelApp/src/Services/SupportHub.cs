using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>
    /// The support desk of the signed-in account: request threads with their messages, and form values an
    /// agent filled in, which are written into the open settings form (or wait until it is open).
    /// Started on the UI thread; its polling continues there, so the hooks may touch the screen.
    /// </summary>
    public static class SupportHub
    {
        /// <summary>(key, value) → (written, old text), or null while the form is not open.</summary>
        public static Func<string, string, Tuple<bool, string>> ApplyFill;
        /// <summary>(key, old text) → put back.</summary>
        public static Func<string, string, bool> UndoFill;
        /// <summary>The open form: its title and fields, or null.</summary>
        public static Func<Tuple<string, IList<AssistantField>>> CurrentForm;

        public static event Action Changed;
        public static event Action<List<SupportFillInfo>> FillsArrived;

        public static readonly List<SupportRequestInfo> Requests = new List<SupportRequestInfo>();
        public static readonly List<SupportFillInfo> Fills = new List<SupportFillInfo>();

        public static int UnreadTotal { get { return Requests.Sum(r => r.Unread); } }

        private static bool _started;
        public static TimeSpan PollEvery = TimeSpan.FromSeconds(30);

        public static async void Start()
        {
            if (_started) return;
            _started = true;
            while (true)
            {
                try { await PollAsync(); }
                catch (Exception ex) { AppLog.Write("support: " + ex.Message); }
                await Task.Delay(PollEvery);
            }
        }

        private static object Who()
        {
            var l = AppServices.CurrentLicense;
            return l == null ? null : new { installId = l.InstallId, licenseKey = l.LicenseKey };
        }

        /// <summary>New messages and fills from the server; fills are written at once where the form is open.</summary>
        public static async Task PollAsync()
        {
            var who = Who();
            if (who == null) return;
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/support/poll", who, 1, false);
            if (!resp.Success) return;
            Requests.Clear();
            foreach (var r in (resp.Json["requests"] as JArray ?? new JArray()).OfType<JObject>()) Requests.Add(r.ToObject<SupportRequestInfo>());
            var arrived = new List<SupportFillInfo>();
            foreach (var f in (resp.Json["fills"] as JArray ?? new JArray()).OfType<JObject>().Select(f => f.ToObject<SupportFillInfo>()))
            {
                if (Fills.Any(x => x.RequestId == f.RequestId && x.Seq == f.Seq && x.Key == f.Key)) continue;
                Fills.Add(f);
                Apply(f);
                arrived.Add(f);
            }
            await ReportAsync();
            Raise();
            if (arrived.Count > 0 && FillsArrived != null) FillsArrived(arrived);
        }

        private static void Apply(SupportFillInfo f)
        {
            var done = ApplyFill == null ? null : ApplyFill(f.Key, f.Value);
            f.Status = done == null ? "waiting" : done.Item1 ? "applied" : "rejected";
            if (done != null) f.Old = done.Item2;
            f.Reported = false;
        }

        /// <summary>Fills that waited for the settings screen are tried again.</summary>
        public static void RetryWaiting()
        {
            var waiting = Fills.Where(f => f.Status == "waiting").ToList();
            foreach (var f in waiting) Apply(f);
            if (waiting.Count == 0) return;
            Raise();
            var _ = ReportAsync();
        }

        /// <summary>The engineer takes a filled value back.</summary>
        public static bool Undo(SupportFillInfo f)
        {
            if (f == null || f.Status != "applied" || UndoFill == null || !UndoFill(f.Key, f.Old)) return false;
            f.Status = "undone"; f.Reported = false;
            Raise();
            var _ = ReportAsync();
            return true;
        }

        private static async Task ReportAsync()
        {
            var l = AppServices.CurrentLicense;
            var due = Fills.Where(f => !f.Reported && f.Status != "waiting").ToList();
            if (l == null || due.Count == 0) return;
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/support/fills",
                new { installId = l.InstallId, licenseKey = l.LicenseKey, fills = due }, 1, false);
            if (resp.Success) foreach (var f in due) f.Reported = true;
        }

        /// <summary>A message in a thread (0 starts a new one of the given kind); a detailed request carries the open form.</summary>
        public static async Task<Tuple<bool, string>> SendAsync(int requestId, string kind, string text)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return Tuple.Create(false, "ابتدا ثبت\u200Cنام کنید.");
            var form = kind == "general" || CurrentForm == null ? null : CurrentForm();
            var resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/support/send", new
            {
                installId = l.InstallId, licenseKey = l.LicenseKey, requestId, kind, text,
                formTitle = form == null ? null : form.Item1, fields = form == null ? null : form.Item2,
            }, 1, false);
            if (!resp.Success) return Tuple.Create(false, resp.Message);
            await PollAsync();
            return Tuple.Create(true, (string)resp.Json["message"]);
        }

        /// <summary>Messages of a thread are read once shown.</summary>
        public static void MarkRead(SupportRequestInfo r)
        {
            if (r == null || r.Unread == 0) return;
            r.Unread = 0;
            Raise();
            var who = AppServices.CurrentLicense;
            if (who != null)
            {
                var _ = EpServer.SendAsync(HttpMethod.Post, "/api/ep/support/read",
                    new { installId = who.InstallId, licenseKey = who.LicenseKey, requestId = r.Id, seq = r.LastSeq }, 1, false);
            }
        }

        private static void Raise() { var h = Changed; if (h != null) h(); }
    }
}
