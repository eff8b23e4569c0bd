/*
 * An HTTP listener started on a background task answers each request with a fixed JSON body picked
 * by its path alone, after reading and dropping the request body and passing the method and path
 * to Seen. A trailing slash is trimmed first, so "/api/ep/tiers/" matches too, and a path outside
 * /api/ep/ gets 404.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraroVelServer
{
    /// <summary>
    /// Stand-in for brarovel's server (/api/ep/…), which is not part of this code. Registration, the
    /// licence, telemetry, plan use, the assistant and support always refuse (401); payment and credit
    /// top-ups answer unpaid (402); the credit is zero and the tier list is empty.
    /// </summary>
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Each request's method and path, for whoever watches the stand-in.</summary>
        public event Action<string> Seen;

        public Server(string prefix) { _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/"); }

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
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) r.ReadToEnd();
            var h = Seen;
            if (h != null) h(ctx.Request.HttpMethod + " " + path);
            switch (path)
            {
                case "/api/ep/tiers":
                    Reply(ctx, 200, new JObject { ["success"] = true, ["tiers"] = new JArray() });
                    break;
                case "/api/ep/credit":
                    Reply(ctx, 200, new JObject { ["success"] = true, ["credit"] = new JObject { ["balanceToman"] = 0, ["enough"] = false, ["payEnabled"] = false } });
                    break;
                case "/api/ep/payment":
                case "/api/ep/credit/topup":
                    Reply(ctx, 402, new JObject { ["success"] = false, ["error"] = "unpaid", ["message"] = "پرداخت پذیرفته نشد." });
                    break;
                default:
                    if (path.StartsWith("/api/ep/", StringComparison.Ordinal))
                        Reply(ctx, 401, new JObject { ["success"] = false, ["error"] = "unauthorized", ["message"] = "مجوز پذیرفته نشد." });
                    else Reply(ctx, 404, new JObject { ["success"] = false, ["error"] = "not_found" });
                    break;
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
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
        /// <summary>BraroVelServer [prefix], by default http://127.0.0.1:5180/ (App.config's BraroVelServerUrl).</summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5180/";
            new Server(prefix).Start();
            Console.WriteLine("brarovel server stand-in on " + prefix + " (Ctrl+C stops it)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
