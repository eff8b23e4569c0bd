/*
 * Talks to a remote HTTP job service: a health check, a chunked upload of a zipped bundle that
 * ends in a completion call returning a job id, status polling, downloads, acknowledgement,
 * cancellation, a pending-job list and diagnostic log posts. SubmitAsync returns the id that
 * StatusAsync, WaitAsync, DownloadAsync, AckAsync and CancelAsync all take, and WaitAsync loops
 * over StatusAsync until the job reports finished. ZipForUpload builds the archive whose path
 * SubmitAsync reads. Every request is built by Request, which reads BaseUrl again on each call and
 * adds the key header, and is then sent through one of two static clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
       // One shared HttpClient (do not create one per request — that exhausts
    // sockets/ports over a long wait).
    // Separate client for client-log POSTs only, so
    // the uploader on Http and log POSTs cannot starve each other.
    //
    // Upload initialisation has up to 3 attempts with 1.2*attempt s
    // back-off, and an individual chunk PUT can in the worst case block for
    // 30 min (Http timeout) when the TCP connection hangs instead of erroring.
    public class DeltaServerClient
    {
       /// <summary>
       /// Sent as the X-Api-Key header on every request that Request builds.
       /// </summary>
       public const string ApiKey    = "YOUR_API_KEY";
        /// <summary>
        /// Last fallback in BaseUrl, used when neither the environment variable nor
        /// ProgramPaths.DeltaServer has a non-blank value.
        /// </summary>
        public const string ServerUrl = "https://delta-server.example/delta";

        // Resolves the active URL, or null when none is configured.
        public static string BaseUrl
        {
            // Evaluated on every access, so a changed environment variable takes effect on the
            // next request. Trimming and stripping trailing slashes turns "  host/ " into "host",
            // which keeps BaseUrl + "/health" from getting a double slash.
            get
            {
                // Order: env-var -> ProgramPaths.DeltaServer -> ServerUrl.
                var env = Environment.GetEnvironmentVariable("DELTA_SERVER");
                var cfg = string.IsNullOrWhiteSpace(env) ? ProgramPaths.DeltaServer : env;
                if (string.IsNullOrWhiteSpace(cfg)) cfg = ServerUrl;
                return string.IsNullOrWhiteSpace(cfg) ? null : cfg.Trim().TrimEnd('/');
            }
        }
        /// <summary>
        /// HealthAsync, SubmitAsync, PendingAsync and SendClientLogAsync check this before touching
        /// the network. StatusAsync, DownloadAsync, CancelAsync and AckAsync do not check it.
        /// </summary>
        public static bool Configured { get { return BaseUrl != null; } }

        /// <summary>
        /// Static, so connections are reused across all calls. The timeout applies to each single
        /// SendAsync, not to a whole upload or wait loop.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // Has its own channel (a separate HttpClient) so diagnostics
        // cannot occupy the uploader channel and disrupt job status polling.
        private static readonly HttpClient LogHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

/// <summary>
/// Builds a fresh message on every call because HttpClient will not send the same
/// HttpRequestMessage twice, which is why each retry loop calls Request inside the loop. The path
/// must start with "/", since BaseUrl has no trailing slash.
/// </summary>
static HttpRequestMessage Request(HttpMethod m, string path)
        {
            return new HttpRequestMessage(m, BaseUrl + path) { Headers = { { "X-Api-Key", ApiKey } } };
        }

        /// <summary>null: OK, else: human Persian error message.</summary>
        public static async Task<string> HealthAsync()
        {
            // Reports problems as a returned message instead of throwing, so callers only need to
            // test for null.
            if (!Configured) return "آدرس سرور دلتا در تنظیمات نیست.";
            try
            {
                using (var r = Request(HttpMethod.Get, "/health"))
                using (var resp = await Http.SendAsync(r))
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode) return "سرور پاسخ نداد (" + (int)resp.StatusCode + ").";
                    var j = JObject.Parse(body);
                    // A reachable server without a true "delta" field still counts as a failure. A
                    // missing field and false give the same message.
                    if (j["delta"] == null || !(bool)j["delta"]) return "سرور دلتا بالاست ولی delta.exe کنارش نیست.";
                    return null;
                }
            }
            catch (Exception ex) { return "سرور دلتا در دسترس نیست: " + ex.Message; }
        }

        /// <summary>upload and queue; returns job id.</summary>
        public static async Task<string> SubmitAsync(
            string zipPath, string kind, string installId, string licenseKey, string deviceId,
            Action<int> progress = null, string modelName = "",
            double steelPriceKg = 0, double concretePriceM3 = 0)
        {
            // Unlike HealthAsync, an upload without a configured address is a hard error.
            if (!Configured) throw new InvalidOperationException("آدرسِ سرورِ دلتا در تنظیمات نیست.");
            // The whole archive is held in memory, and each chunk is copied out of this array.
            var bytes = File.ReadAllBytes(zipPath);
            long total = bytes.Length, offset = 0;

            // Chunks start at 1 MiB and can shrink by halves down to 256 KiB. They never grow back
            // after a success.
            int chunk = 1024 * 1024, minChunk = 256 * 1024;
            int failStreak = 0;

            string uid = null;
            Exception initErr = null;
            // Server-side rejections arrive as InvalidOperationException and are rethrown at once
            // without a retry. Only other exceptions, such as network errors, timeouts or
            // unparsable JSON, are retried.
            for (int attempt = 1; attempt <= 3 && uid == null; attempt++)
            {
                try
                {
                    using (var r = Request(HttpMethod.Post, "/api/delta/uploads"))
                    {
                        // Announces the total byte count, for example {"size":5000000} for a
                        // 5,000,000-byte archive.
                        r.Content = new StringContent("{\"size\":" + total + "}", Encoding.UTF8, "application/json");
                        using (var resp = await Http.SendAsync(r))
                        {
                            var body = await resp.Content.ReadAsStringAsync();
                            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Message(body, resp));
                            // If the reply has no uploadId, uid stays null and the loop simply
                            // tries again, with no delay and no recorded error.
                            uid = (string)JObject.Parse(body)["uploadId"];
                        }
                    }
                }
                catch (InvalidOperationException) { throw; }
                catch (Exception ex)
                {
                    initErr = ex;
                    if (attempt < 3) await Task.Delay(1200 * attempt);
                }
            }
            // initErr is null when every attempt returned a success status without an id, so the
            // generic message is thrown instead.
            if (uid == null) throw initErr ?? new InvalidOperationException("ارتباط با سرور دلتا برقرار نشد.");

            // An empty archive skips this loop entirely, so progress is never reported and the
            // division by total below never runs.
            while (offset < total)
            {
                // The last chunk is the remainder. With 2.5 MiB at 1 MiB chunks, the sizes are 1
                // MiB, 1 MiB and 0.5 MiB.
                int n = (int)Math.Min(chunk, total - offset);
                var part = new byte[n];
                Array.Copy(bytes, offset, part, 0, n);

                bool ok = false;
                // Each chunk gets three tries. Non-success statuses other than 401 and all
                // non-InvalidOperationException errors are retried. The URL carries the byte
                // offset, so every retry targets the same position.
                for (int attempt = 1; attempt <= 3 && !ok; attempt++)
                {
                    try
                    {
                        using (var r = Request(HttpMethod.Put, "/api/delta/uploads/" + uid + "/" + offset))
                        {
                            var content = new ByteArrayContent(part);
                            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                            r.Content = content;
                            using (var resp = await Http.SendAsync(r))
                            {
                                // The break leaves the retry loop at once, so no delay follows a
                                // successful PUT.
                                if (resp.IsSuccessStatusCode) { ok = true; break; }
                                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                    throw new InvalidOperationException("کلیدِ ارتباط درست نیست.");
                            }
                        }
                    }
                    catch (InvalidOperationException) { throw; }
                    catch { }
                    // The delay also runs after the third failed try, so a fully failed round
                    // waits 0.8 + 1.6 + 2.4 = 4.8 s in total.
                    if (!ok) await Task.Delay(800 * attempt);
                }

                // failStreak is always at least 1 here, so each failed round above the minimum
                // halves the chunk and retries the same offset without advancing. Trace: 1 MiB
                // fails → 512 KiB, that fails → 256 KiB, and a further failure at 256 KiB aborts.
                if (!ok)
                {
                    failStreak++;
                    if (chunk > minChunk && failStreak >= 1) { chunk = Math.Max(minChunk, chunk / 2); failStreak = 0; }
                    else
                    {
                        try
                        {
                            // Asks the server to discard the partial upload before aborting. Its
                            // failure is ignored so that the abort message below is what the
                            // caller sees.
                            using (var d = Request(HttpMethod.Delete, "/api/delta/uploads/" + uid))
                            using (await Http.SendAsync(d)) { }
                        }
                        catch { }
                       // Reports the position in KiB, for example offset 3,145,728 gives 3072.
                       throw new InvalidOperationException("آپلودِ بسته قطع شد (نزدیکِ " + (offset / 1024) + " کیلوبایت). دوباره تلاش کنید.");
                    }
                    continue;
                }
                else
                {
                    failStreak = 0;
                    offset += n;
                    // The arithmetic runs in long, so offset * 100 cannot overflow for large
                    // files. For example, 524,288 of 2,097,152 bytes gives 25. Exceptions thrown
                    // by the callback are swallowed so they cannot abort the upload.
                    if (progress != null) { try { progress((int)(offset * 100 / total)); } catch { } }
                }
            }

            // Null strings become "" and a null kind becomes "optimize". The prices are sent as
            // given, with 0 when the caller passes none.
            var meta = new JObject
            {
                ["kind"] = kind ?? "optimize",
                ["installId"] = installId ?? "",
                ["licenseKey"] = licenseKey ?? "",
                ["deviceId"] = deviceId ?? "",
                ["modelName"] = modelName ?? "",
                ["steelPriceKg"] = steelPriceKg,
                ["concretePriceM3"] = concretePriceM3
            };
            Exception finErr = null;
            // Same retry rule as the initialisation step: a server rejection is thrown at once,
            // while other errors get up to three tries with 1.2 s and 2.4 s pauses.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using (var r = Request(HttpMethod.Post, "/api/delta/uploads/" + uid + "/complete"))
                    {
                        r.Content = new StringContent(meta.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        using (var resp = await Http.SendAsync(r))
                        {
                            var body = await resp.Content.ReadAsStringAsync();
                            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Message(body, resp));
                            // Returns null when the reply has no "id" field.
                            return (string)JObject.Parse(body)["id"];
                        }
                    }
                }
                catch (InvalidOperationException) { throw; }
                catch (Exception ex)
                {
                    finErr = ex;
                    if (attempt < 3) await Task.Delay(1200 * attempt);
                }
            }
            throw finErr ?? new InvalidOperationException("تکمیل آپلود به سرور دلتا ناموفق بود.");
        }

        /// <summary>
        /// Errors are not caught here. A non-success status becomes InvalidOperationException, and
        /// network failures propagate too. WaitAsync counts both kinds as connection failures.
        /// </summary>
        public static async Task<DeltaJobStatus> StatusAsync(string id)
        {
            using (var r = Request(HttpMethod.Get, "/api/delta/jobs/" + id))
            using (var resp = await Http.SendAsync(r))
            {
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException(Message(body, resp));
                var j = JObject.Parse(body);
                // Step telemetry is optional. A missing or malformed "steps" value leaves Steps
                // null without losing the rest of the status.
                List<DeltaStepTelemetry> steps = null;
                try
                {
                    if (j["steps"] != null && j["steps"].Type == JTokenType.Array)
                        steps = j["steps"].ToObject<List<DeltaStepTelemetry>>();
                }
                catch { }
                // Absent numeric and flag fields default to 0 or false. Pass stays nullable, so
                // "no verdict" remains distinct from false.
                return new DeltaJobStatus
                {
                    Id = id,
                    Status = (string)j["status"],
                    Progress = (int?)j["progress"] ?? 0,
                    Message = (string)j["message"],
                    Kind = (string)j["kind"],
                    ModelName = (string)j["modelName"],
                    QueuePos = (int?)j["queuePos"] ?? 0,
                    Delivered = (bool?)j["delivered"] ?? false,
                    SavedPct = (double?)j["savedPct"] ?? 0,
                    Pass = (bool?)j["pass"],
                    Fails = (int?)j["fails"] ?? 0,
                    Error = (string)j["error"],
                    Seconds = (double?)j["seconds"] ?? 0,
                    Steps = steps
                };
            }
        }

        /// send paid-result acknowledgement and update the credit counter
        public static async Task AckAsync(string id)
        {
            // Every failure is swallowed and the response status is never inspected, so the caller
            // cannot tell whether the acknowledgement was recorded.
            try
            {
                using (var r = Request(HttpMethod.Post, "/api/delta/jobs/" + id + "/ack"))
                using (await Http.SendAsync(r)) { }
            }
            catch { }
        }

        /// <returns> : { id, status, ... })</returns>
        public static async Task<List<DeltaJobStatus>> PendingAsync(string installId)
        {
            // Never returns null. An empty list stands for "not configured", "no install id",
            // "server error" or "unreadable reply" alike.
            var res = new List<DeltaJobStatus>();
            if (!Configured || string.IsNullOrWhiteSpace(installId)) return res;
            try
            {
                using (var r = Request(HttpMethod.Get, "/api/delta/pending?installId=" + Uri.EscapeDataString(installId)))
                using (var resp = await Http.SendAsync(r))
                {
                    // A non-success status yields the empty list without reading the body.
                    if (!resp.IsSuccessStatusCode) return res;
                    var body = await resp.Content.ReadAsStringAsync();
                    // If parsing fails partway, the catch below returns whatever entries were
                    // already added. Non-object array items are skipped. Unlike StatusAsync, this
                    // does not fill Fails, Error or Steps.
                    foreach (var tok in JArray.Parse(body))
                    {
                        var j = tok as JObject;
                        if (j == null) continue;
                        res.Add(new DeltaJobStatus
                        {
                            Id = (string)j["id"],
                            Status = (string)j["status"],
                            Progress = (int?)j["progress"] ?? 0,
                            Message = (string)j["message"],
                            Kind = (string)j["kind"],
                            ModelName = (string)j["modelName"],
                            QueuePos = (int?)j["queuePos"] ?? 0,
                            Delivered = (bool?)j["delivered"] ?? false,
                            SavedPct = (double?)j["savedPct"] ?? 0,
                            Pass = (bool?)j["pass"],
                            Seconds = (double?)j["seconds"] ?? 0
                        });
                    }
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// The value of what becomes the last URL segment. Returns false on a non-success status.
        /// Network errors propagate. On success, missing folders are created and any existing
        /// target file is overwritten.
        /// </summary>
        public static async Task<bool> DownloadAsync(string id, string what, string target)
        {
            using (var r = Request(HttpMethod.Get, "/api/delta/jobs/" + id + "/" + what))
            using (var resp = await Http.SendAsync(r))
            {
                if (!resp.IsSuccessStatusCode) return false;
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, bytes);
                return true;
            }
        }

        /// <summary>
        /// The response status is ignored, but network exceptions reach the caller. WaitAsync wraps
        /// its own call to this method.
        /// </summary>
        public static async Task CancelAsync(string id)
        {
            using (var r = Request(HttpMethod.Post, "/api/delta/jobs/" + id + "/cancel"))
            using (await Http.SendAsync(r)) { }
        }

        public static async Task<DeltaJobStatus> WaitAsync(string id, Action<string> say, Func<bool> stop, int timeoutMinutes = 90,
            Action<DeltaJobStatus> onStatus = null)
        {
            // last holds the most recent message so that repeated messages are not announced
            // again. t0 starts the overall deadline, and netFails counts consecutive failed polls.
            string last = ""; var t0 = DateTime.UtcNow; int netFails = 0;
            while (true)
            {
                // The stop callback is checked once per loop before polling. The cancel request is
                // best-effort, and the wait always ends with OperationCanceledException.
                if (stop != null && stop()) { try { await CancelAsync(id); } catch { } throw new OperationCanceledException("متوقف شد"); }
                // The deadline uses wall-clock time since the start, including any outage. The
                // default is 90 minutes.
                if ((DateTime.UtcNow - t0).TotalMinutes > timeoutMinutes)
                    throw new TimeoutException("سرورِ دلتا بیش از " + timeoutMinutes + " دقیقه طول کشید.");

                DeltaJobStatus s = null;
                // Any exception counts here, including an error status from StatusAsync. A
                // successful poll resets the count, so the notice is shown once per outage.
                try { s = await StatusAsync(id); netFails = 0; }
                catch (Exception ex)
                {
                    // tolerate a transient internet drop during a long job
                    if (++netFails == 1 && say != null) say("سرور: ارتباط موقتاً قطع شد؛ در انتظار وصل مجدد اینترنت (کار شما روی سرور ادامه دارد)…");
                    // Gives up after 101 consecutive failures, roughly 10 minutes of 6-second
                    // waits plus the request time, unless the overall deadline fires first.
                    if (netFails > 100) throw new InvalidOperationException("ارتباط با سرور قطع ماند: " + ex.Message);
                    await Task.Delay(6000); continue;
                }

                // Called on every successful poll, even when nothing changed. Its exceptions are
                // swallowed so they cannot end the wait.
                if (onStatus != null) { try { onStatus(s); } catch { } }

                // While the job is queued with a known position, a local queue message replaces
                // the server's own text.
                var msg = (s.Status == "queued" && s.QueuePos > 0)
                    ? "در صف سرور (نوبت " + s.QueuePos + " — لطفاً صبر کنید)"
                    : s.Message;
                if (say != null && !string.IsNullOrWhiteSpace(msg) && msg != last) { last = msg; say("سرور: " + msg); }

                // Polls every 3 s until the status reports finished. Failed polls wait 6 s
                // instead.
                if (s.Finished) return s;
                await Task.Delay(3000);
            }
        }

        /// <summary>
        /// zip compressed file for upload
        /// </summary>
        public static string ZipForUpload(string bundle, string zipPath)
        {
            // Any stale archive is removed first. The staging folder is a sibling of the zip, not
            // its parent, so the archive cannot end up inside itself.
            if (File.Exists(zipPath)) File.Delete(zipPath);

            // Staging always starts empty, because leftovers from an earlier run are deleted
            // first.
            var stage = Path.Combine(Path.GetDirectoryName(zipPath), "bundle-send");
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);

            // Listed folders and files are copied only if present in the bundle. Missing ones are
            // skipped silently, and anything not listed is never sent.
            foreach (var d in new[] { "tables", "etabs", "results" })
            {
                var src = Path.Combine(bundle, d);
                if (Directory.Exists(src)) CopyDir(src, Path.Combine(stage, d));
            }
            foreach (var f in new[] { "manifest.json", "_pack_values.json", "design-spec.txt", "prior.csv" })
            { var src = Path.Combine(bundle, f); if (File.Exists(src)) File.Copy(src, Path.Combine(stage, f), true); }

            // Design folders are sent without their `model/` subfolder.
            foreach (var d in new[] { "wall25", "fifty" })
            { var src = Path.Combine(bundle, d); if (Directory.Exists(src)) CopyDirSkipModel(src, Path.Combine(stage, d)); }

            // With includeBaseDirectory false, entries sit at the archive root, for example
            // "tables/..." rather than "bundle-send/tables/...".
            ZipFile.CreateFromDirectory(stage, zipPath, CompressionLevel.Fastest, false);
            // Cleanup is best-effort. A leftover stage is removed anyway at the start of the next
            // call.
            try { Directory.Delete(stage, true); } catch { }
            return zipPath;
        }

        /// <summary>
        /// Skips every folder named "model", ignoring case, at any depth and not only directly
        /// under the design folder. Existing target files are overwritten.
        /// </summary>
        static void CopyDirSkipModel(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var f in Directory.GetFiles(source))
                File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(d);
                if (string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)) continue;
                CopyDirSkipModel(d, Path.Combine(target, name));
            }
        }

        /// <summary>
        /// Recursive copy with no filtering. Existing target files are overwritten.
        /// </summary>
        public static void CopyDir(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var f in Directory.GetFiles(source))
                File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(source))
                CopyDir(d, Path.Combine(target, Path.GetFileName(d)));
        }

        // Client log report posted to /api/delta/client-logs.
        // Best-effort: network failure here must never disrupt the caller.
        public static async Task SendClientLogAsync(
            string sessionId, string stage, string modelName,
            string mode, string installId, string deviceId,
            string appVersion, string etabsPath, string etabsStatus,
            string jobId, int? exitCode, string error, string logText)
        {
            // Returns without doing anything when no address is configured. Everything else,
            // including building the JSON, sits inside the catch-all so that logging cannot throw.
            if (!Configured) return;
            try
            {
                var body = new JObject
                {
                    ["sessionId"] = sessionId ?? "",
                    ["stage"] = stage ?? "progress",
                    ["modelName"] = modelName ?? "",
                    ["mode"] = mode ?? "",
                    ["installId"] = installId ?? "",
                    ["deviceId"] = deviceId ?? "",
                    ["appVersion"] = appVersion ?? "",
                    ["etabsPath"] = etabsPath ?? "",
                    ["etabsStatus"] = etabsStatus ?? "",
                    ["jobId"] = jobId ?? "",
                    ["error"] = error ?? "",
                    ["log"] = logText ?? ""
                };
                // exitCode is added only when present, so the server can tell "no exit code" apart
                // from an exit code of 0.
                if (exitCode.HasValue)
                    body["exitCode"] = exitCode.Value;

                using (var r = Request(HttpMethod.Post, "/api/delta/client-logs"))
                {
                    r.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    // Uses the 12-second client, so a slow log endpoint gives up quickly. The
                    // response status is ignored.
                    using (await LogHttp.SendAsync(r).ConfigureAwait(false)) { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the server's own "message" text. A non-JSON body, such as an HTML error page, or
        /// a blank message falls back to a generic text with the numeric status, for example 500.
        /// </summary>
        private static string Message(string body, HttpResponseMessage resp)
        {
            try
            {
                var m = (string)JObject.Parse(body)["message"];
                if (!string.IsNullOrWhiteSpace(m)) return m;
            }
            catch { }
            return "سرور دلتا خطا داد (" + (int)resp.StatusCode + ").";
        }
    }
} // namespace 
