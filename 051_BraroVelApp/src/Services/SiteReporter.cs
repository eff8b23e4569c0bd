using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>ردیف‌های جدولِ برف و باد که سرور برای پروژه برمی‌گرداند.</summary>
    public class SiteTable
    {
        public int? SnowRow;
        public int? SnowZone;
        public string SnowName;
        public int? WindRow;
        public int? WindSpeed;
        public string WindName;
    }

    /// <summary>
    /// پروفایلِ سایتِ پروژه برای سرور.
    /// صف مستقل از رخدادِ استفاده: برای هر پروژه فقط آخرین پروفایل نگه داشته می‌شود.
    /// </summary>
    public static class SiteReporter
    {
        static readonly object Gate = new object();
        /// <summary>
        /// One callback per project. A later Send replaces an earlier one, which is then never
        /// called.
        /// </summary>
        static readonly Dictionary<string, Action<SiteTable>> Waiting =
            new Dictionary<string, Action<SiteTable>>(StringComparer.Ordinal);

        public static string QueuePath
        {
            get { return System.IO.Path.Combine(AppPaths.SharedData, "site-queue.json"); }
        }

        /// <summary>پروفایل پروژه را در صف می‌گذارد؛ onTable پس از پاسخ سرور جدولِ برف و باد را می‌گیرد.</summary>
        public static void Send(string projectId, JObject site, Action<SiteTable> onTable)
        {
            // Without a configured server, a project id or a profile, nothing is queued and no
            // error is logged.
            if (!EpServer.Configured || string.IsNullOrWhiteSpace(projectId) || site == null) return;
            try
            {
                lock (Gate)
                {
                    var q = Read();
                    q[projectId] = site; // فقط آخرین پروفایلِ همین پروژه می‌ماند
                    Write(q);
                    if (onTable != null) Waiting[projectId] = onTable;
                }
            }
            catch (Exception ex) { EpServer.Log("site queue: " + ex.Message); }
            // Runs even if the queue write failed, so entries already queued are still attempted.
            Flush();
        }

        public static void Flush()
        {
            if (!EpServer.Configured) return;
            Task.Run(() => FlushAsync());
        }

        static int _flushing;

        static async Task FlushAsync()
        {
            if (System.Threading.Interlocked.Exchange(ref _flushing, 1) == 1) return;
            bool emptied = false;
            try
            {
                // Without a licence the queue is left as is and emptied stays false, so no
                // re-flush follows.
                LicenseInfo license = AppServices.CurrentLicense ?? LicenseStore.Load();
                // بدون مجوز چیزی فرستاده نمی‌شود
                if (license == null) return;
                int round = 0;
                while (round++ < 50)
                {
                    // هر محموله تازه از صف خوانده می‌شود و تا پاسخ سرور در صف
                    // می‌ماند تا در خطای گذرای شبکه از دست نرود.
                    string id; JObject site;
                    lock (Gate)
                    {
                        var q = Read();
                        // Projects go one at a time, in the order their properties appear in the
                        // file.
                        JProperty first = System.Linq.Enumerable.FirstOrDefault(q.Properties());
                        if (first == null) { emptied = true; break; }
                        id = first.Name;
                        site = first.Value as JObject ?? new JObject();
                    }
                    EpResponse resp = await EpServer.SendAsync(HttpMethod.Post, "/api/ep/site", new
                    {
                        installId = AppPaths.InstallId,
                        licenseKey = license.LicenseKey,
                        appVersion = "5.9.2.13",
                        projectId = id,
                        site = site
                    }, 2, false).ConfigureAwait(false);

                    // A 400 is final like a 200: the entry is removed below and its callback is
                    // dropped without being called.
                    if (resp.Status != 200 && resp.Status != 400)
                    {
                        if (!resp.IsOffline) EpServer.Log("site kept: " + resp.Status + " " + resp.Error);
                        return; // تا بعد
                    }

                    Action<SiteTable> notify = null;
                    lock (Gate)
                    {
                        // اگر در این فاصله پروفایلِ تازه‌تری ثبت شده، آن در صف می‌ماند
                        var q = Read();
                        if (JToken.DeepEquals(q[id], site))
                        {
                            q.Remove(id);
                            Write(q);
                            // The callback is taken only together with the profile that was sent.
                            // If a newer profile replaced that one, its callback waits for the
                            // newer send.
                            if (Waiting.TryGetValue(id, out notify)) Waiting.Remove(id);
                        }
                    }
                    if (!resp.Success)
                        EpServer.Log("site dropped: " + resp.Status + " " + resp.Error);
                    else
                    {
                        EpServer.Log("site sent" + (resp.Json["created"] == null ? "" : ", created " + (string)resp.Json["created"]));
                        // Called outside the lock on a thread-pool thread, so a UI caller has to
                        // marshal back itself.
                        if (notify != null)
                            try { notify(Table(resp.Json["table"] as JObject)); }
                            catch (Exception ex) { EpServer.Log("site table: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { EpServer.Log("site: " + ex); }
            finally { System.Threading.Interlocked.Exchange(ref _flushing, 0); }
            // ثبتی که هنگامِ پایانِ ارسال رسیده، همین‌جا فرستاده می‌شود
            if (emptied)
                lock (Gate)
                {
                    // The guard was reset in finally just before, so this Flush is not turned away
                    // by it.
                    if (Read().Count > 0) Flush();
                }
        }

        /// <summary>
        /// جدولِ برف و باد از پاسخِ سرور: ردیف، نام و منطقه‌ی برف و
        /// ردیف، نام و سرعتِ باد؛ آنچه نیامده تهی می‌ماند.
        /// </summary>
        private static SiteTable Table(JObject t)
        {
            var table = new SiteTable();
            // A missing table or section leaves its fields null.
            JObject sn = t == null ? null : t["snow"] as JObject;
            JObject wn = t == null ? null : t["wind"] as JObject;
            if (sn != null)
            {
                table.SnowRow = (int?)sn["row"];
                table.SnowName = (string)sn["name"];
                table.SnowZone = (int?)sn["zone"];
            }
            if (wn != null)
            {
                table.WindRow = (int?)wn["row"];
                table.WindName = (string)wn["name"];
                table.WindSpeed = (int?)wn["speed"];
            }
            return table;
        }

        private static JObject Read()
        {
            try
            {
                // An unreadable or invalid file reads as an empty queue, and the next Write
                // replaces it.
                if (System.IO.File.Exists(QueuePath))
                    return JObject.Parse(System.IO.File.ReadAllText(QueuePath, System.Text.Encoding.UTF8));
            }
            catch { }
            return new JObject();
        }

        private static void Write(JObject q)
        {
            System.IO.Directory.CreateDirectory(AppPaths.SharedData);
            System.IO.File.WriteAllText(QueuePath, q.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
        }
    }
}
