/*
 * Keeps uploads and jobs only in two in-memory concurrent dictionaries, with the upload zips and
 * job folders under a temporary root. A POST to uploads records the declared size and creates an
 * empty zip. Each PUT writes a chunk at its offset, and is refused if the offset lies past the
 * bytes already written or the chunk would run past the declared size. The completing POST checks
 * the full length, unzips into the job's "in" folder and starts Run on a background task. Clients
 * poll the job's status, fetch its "out" files once it is done, and ack it so pending leaves it
 * out. Cancel and Run change a job's status under a lock on the job, and Run checks for a cancel
 * both before and after the work. Every path but health needs a nonblank X-Api-Key header, whose
 * value is never checked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DeltaServer
{
    /// <summary>
    /// Stand-in for the Delta server (not part of this code). Uploads arrive in chunks at their offsets,
    /// a completed upload becomes a job, and the job's files come back from what was sent. It designs
    /// nothing: a design job keeps every frame's section as the bundle has it (changes.csv lists them);
    /// a verdict job checks the verified tables against those sections (verify-report.md).
    /// </summary>
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private readonly ConcurrentDictionary<string, long> _uploads = new ConcurrentDictionary<string, long>();
        private readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        private class Job
        {
            public string Id, Kind, ModelName, InstallId, Status = "queued", Message = "در صف", Error, Dir;
            public int Progress;
            public bool Delivered;
            public bool? Pass;
            public double Seconds;
        }

        public Server(string prefix, string root = null)
        {
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _root = root ?? Path.Combine(Path.GetTempPath(), "deltaserver", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
        }

        public Server Start()
        {
            _listener.Start();
            Task.Run(Loop);
            return this;
        }

        public void Stop() { _listener.Stop(); }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { Answer(ctx); }
                catch (Exception ex) { Reply(ctx, 500, new JObject { ["message"] = ex.Message }); }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var parts = req.Url.AbsolutePath.Trim('/').Split('/');
            var method = req.HttpMethod;
            if (parts.Length == 1 && parts[0] == "health") { Reply(ctx, 200, new JObject { ["delta"] = true }); return; }
            if (string.IsNullOrWhiteSpace(req.Headers["X-Api-Key"])) { Reply(ctx, 401, new JObject { ["message"] = "کلید نیامد." }); return; }
            if (parts.Length < 3 || parts[0] != "api" || parts[1] != "delta") { Reply(ctx, 404, new JObject { ["message"] = "not found" }); return; }
            var rest = parts.Skip(2).ToArray();
            if (rest[0] == "uploads") Uploads(ctx, method, rest);
            else if (rest[0] == "jobs" && rest.Length >= 2) Jobs(ctx, method, rest);
            else if (rest[0] == "pending")
            {
                var install = req.QueryString["installId"];
                Reply(ctx, 200, new JArray(_jobs.Values.Where(j => j.InstallId == install && !j.Delivered).Select(Status)));
            }
            else if (rest[0] == "client-logs" && method == "POST")
            {
                File.AppendAllText(Path.Combine(_root, "client-logs.jsonl"), Body(req) + "\n");
                Reply(ctx, 200, new JObject { ["success"] = true });
            }
            else Reply(ctx, 404, new JObject { ["message"] = "not found" });
        }

        private void Uploads(HttpListenerContext ctx, string method, string[] rest)
        {
            if (rest.Length == 1 && method == "POST")
            {
                var size = (long?)JObject.Parse(Body(ctx.Request))["size"] ?? -1;
                if (size < 0) { Reply(ctx, 400, new JObject { ["message"] = "اندازهٔ بسته نیامد." }); return; }
                var id = "up-" + Guid.NewGuid().ToString("N").Substring(0, 10);
                _uploads[id] = size;
                File.WriteAllBytes(UploadPath(id), new byte[0]);
                Reply(ctx, 200, new JObject { ["uploadId"] = id });
                return;
            }
            long expected;
            if (rest.Length < 2 || !_uploads.TryGetValue(rest[1], out expected)) { Reply(ctx, 404, new JObject { ["message"] = "آپلود پیدا نشد." }); return; }
            var path = UploadPath(rest[1]);
            if (rest.Length == 2 && method == "DELETE")
            {
                _uploads.TryRemove(rest[1], out expected);
                File.Delete(path);
                Reply(ctx, 200, new JObject { ["success"] = true });
            }
            else if (rest.Length == 3 && rest[2] == "complete" && method == "POST")
            {
                var meta = JObject.Parse(Body(ctx.Request));
                if (new FileInfo(path).Length != expected)
                { Reply(ctx, 400, new JObject { ["message"] = "بسته ناقص رسید (" + new FileInfo(path).Length + " از " + expected + " بایت)." }); return; }
                var job = new Job
                {
                    Id = "dj-" + Guid.NewGuid().ToString("N").Substring(0, 8), Kind = (string)meta["kind"] ?? "optimize",
                    ModelName = (string)meta["modelName"], InstallId = (string)meta["installId"],
                };
                job.Dir = Path.Combine(_root, job.Id);
                try { ZipFile.ExtractToDirectory(path, Path.Combine(job.Dir, "in")); }
                catch (InvalidDataException) { Reply(ctx, 400, new JObject { ["message"] = "بسته zip نیست." }); return; }
                _uploads.TryRemove(rest[1], out expected);
                _jobs[job.Id] = job;
                Task.Run(() => Run(job));
                Reply(ctx, 200, new JObject { ["id"] = job.Id });
            }
            else if (rest.Length == 3 && method == "PUT")
            {
                long offset = long.Parse(rest[2], CI);
                var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                    if (offset > f.Length || offset + ms.Length > expected) { Reply(ctx, 400, new JObject { ["message"] = "جای تکه درست نیست." }); return; }
                    f.Position = offset;
                    ms.WriteTo(f);
                }
                Reply(ctx, 200, new JObject { ["received"] = ms.Length });
            }
            else Reply(ctx, 405, new JObject { ["message"] = "method" });
        }

        private void Jobs(HttpListenerContext ctx, string method, string[] rest)
        {
            Job job;
            if (!_jobs.TryGetValue(rest[1], out job)) { Reply(ctx, 404, new JObject { ["message"] = "کار پیدا نشد." }); return; }
            if (rest.Length == 2) { Reply(ctx, 200, Status(job)); return; }
            if (rest[2] == "ack" && method == "POST") { job.Delivered = true; Reply(ctx, 200, new JObject { ["success"] = true }); return; }
            if (rest[2] == "cancel" && method == "POST")
            {
                lock (job) if (job.Status == "queued" || job.Status == "running") { job.Status = "cancelled"; job.Message = "لغو شد"; }
                Reply(ctx, 200, new JObject { ["success"] = true });
                return;
            }
            var file = Path.Combine(job.Dir, "out", string.Join("-", rest.Skip(2)) + ".out");
            if (job.Status != "done" || !File.Exists(file)) { Reply(ctx, 404, new JObject { ["message"] = "این فایل نیست." }); return; }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static JObject Status(Job j)
        {
            return new JObject
            {
                ["id"] = j.Id, ["status"] = j.Status, ["progress"] = j.Progress, ["message"] = j.Message, ["kind"] = j.Kind,
                ["modelName"] = j.ModelName, ["queuePos"] = 0, ["delivered"] = j.Delivered, ["pass"] = j.Pass,
                ["error"] = j.Error, ["seconds"] = j.Seconds,
            };
        }

        // ─── the work ───

        private void Run(Job job)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            lock (job) { if (job.Status == "cancelled") return; job.Status = "running"; job.Message = "در حال پردازش"; job.Progress = 10; }
            var log = new StringBuilder();
            var outDir = Path.Combine(job.Dir, "out");
            Directory.CreateDirectory(outDir);
            try
            {
                if (job.Kind == "verdict") Verdict(job, Path.Combine(job.Dir, "in"), outDir, log);
                else Design(job, Path.Combine(job.Dir, "in"), outDir, log);
                lock (job) { if (job.Status == "cancelled") return; job.Status = "done"; job.Message = "آماده"; job.Progress = 100; }
            }
            catch (Exception ex)
            {
                log.AppendLine(ex.ToString());
                lock (job) { job.Status = "failed"; job.Error = ex.Message; job.Message = "ناموفق"; }
            }
            job.Seconds = watch.Elapsed.TotalSeconds;
            File.WriteAllText(Path.Combine(outDir, "log.out"), log.ToString());
        }

        /// <summary>A table the exporter wrote: header row and the rows, by column name.</summary>
        private static List<Dictionary<string, string>> Table(string tables, string name)
        {
            var path = Path.Combine(tables, name + ".csv");
            var rows = new List<Dictionary<string, string>>();
            if (!File.Exists(path)) return rows;
            var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return rows;
            var head = lines[0].Split(',');
            foreach (var l in lines.Skip(1))
            {
                var cells = l.Split(',');
                rows.Add(head.Select((h, i) => new { h, v = i < cells.Length ? cells[i] : "" }).ToDictionary(x => x.h, x => x.v));
            }
            return rows;
        }

        /// <summary>Metres in one length unit of the bundle ("N_mm_C" → 0.001).</summary>
        private static double Metres(JObject manifest)
        {
            var unit = ((string)manifest["databaseUnits"] ?? "kN_m_C").Split('_').Skip(1).FirstOrDefault() ?? "m";
            return unit == "mm" ? 0.001 : unit == "cm" ? 0.01 : unit == "in" ? 0.0254 : unit == "ft" ? 0.3048 : 1;
        }

        /// <summary>Each frame's section now: label → (section, width m, depth m) for concrete rectangles, width/depth 0 otherwise.</summary>
        private static Dictionary<string, Tuple<string, double, double>> Sections(string bundle)
        {
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(bundle, "manifest.json")));
            if ((string)manifest["format"] != "delta-bundle") throw new InvalidDataException("bundle format " + manifest["format"]);
            var tables = Path.Combine(bundle, "tables");
            double m = Metres(manifest);
            var rect = Table(tables, "Frame_Section_Property_Definitions___Concrete_Rectangular")
                .ToDictionary(r => r["Name"], r => Tuple.Create(double.Parse(r["Width"], CI) * m, double.Parse(r["Depth"], CI) * m));
            var result = new Dictionary<string, Tuple<string, double, double>>();
            foreach (var r in Table(tables, "Frame_Assignments___Section_Properties"))
            {
                var sec = r["Section Property"];
                if (string.IsNullOrEmpty(sec) || sec == "None") continue;
                Tuple<double, double> wd;
                result[r["UniqueName"]] = rect.TryGetValue(sec, out wd) ? Tuple.Create(sec, wd.Item1, wd.Item2) : Tuple.Create(sec, 0.0, 0.0);
            }
            return result;
        }

        private static void Design(Job job, string bundle, string outDir, StringBuilder log)
        {
            var sections = Sections(bundle);
            var changes = new StringBuilder("# stand-in: every frame keeps its section\n");
            foreach (var kv in sections.OrderBy(k => k.Key, StringComparer.Ordinal))
                changes.AppendLine(kv.Value.Item2 > 0
                    ? string.Format(CI, "frame,{0},{1:0.###},{2:0.###}", kv.Key, kv.Value.Item2, kv.Value.Item3)
                    : "steel," + kv.Key + "," + kv.Value.Item1);
            File.WriteAllText(Path.Combine(outDir, "changes.out"), changes.ToString());
            job.Pass = sections.Count > 0;
            File.WriteAllText(Path.Combine(outDir, "summary.out"), "pass," + (job.Pass == true ? "1" : "0") + "\nframes," + sections.Count + "\nchanged,0\n");
            File.WriteAllText(Path.Combine(outDir, "report.out"), "<html><body><h1>" + WebUtility.HtmlEncode(job.ModelName ?? "") + "</h1><p>"
                + sections.Count + " frames, sections kept.</p></body></html>");
            log.AppendLine("design: " + sections.Count + " frames read from " + job.ModelName);
        }

        /// <summary>The verified model's frames against the design's changes: a frame whose section differs fails.</summary>
        private static void Verdict(Job job, string stage, string outDir, StringBuilder log)
        {
            var now = Sections(Path.Combine(stage, "verify"));
            var changes = Path.Combine(stage, "design", "changes.csv");
            int n = 0, f = 0;
            string worst = "-";
            foreach (var line in File.Exists(changes) ? File.ReadAllLines(changes) : new string[0])
            {
                var t = line.Split(',');
                if (t.Length < 3 || line.StartsWith("#")) continue;
                n++;
                Tuple<string, double, double> s;
                bool same = now.TryGetValue(t[1], out s) && (t[0] == "frame"
                    ? t.Length >= 4 && Math.Abs(s.Item2 - double.Parse(t[2], CI)) < 1e-3 && Math.Abs(s.Item3 - double.Parse(t[3], CI)) < 1e-3
                    : s.Item1 == t[2]);
                if (!same) { f++; worst = t[1]; }
            }
            job.Pass = f == 0;
            File.WriteAllText(Path.Combine(outDir, "verdict.out"), "# verdict\n\n| category | worst | fails/checked |\n|---|---|---|\n| frames | " + worst + " | **" + f + "**/" + n + " |\n");
            log.AppendLine("verdict: " + f + " of " + n + " frames differ");
        }

        // ─── plumbing ───

        private string UploadPath(string id) { return Path.Combine(_root, id + ".zip"); }

        private static string Body(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        private static void Reply(HttpListenerContext ctx, int status, JToken body)
        {
            var bytes = new UTF8Encoding(false).GetBytes(body.ToString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public static class Program
    {
        /// <summary>DeltaServer [prefix], by default http://127.0.0.1:5190/ (brarovel reads it from DELTA_SERVER or program-paths.json).</summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5190/";
            new Server(prefix).Start();
            Console.WriteLine("Delta server stand-in on " + prefix + " (Ctrl+C stops it)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
