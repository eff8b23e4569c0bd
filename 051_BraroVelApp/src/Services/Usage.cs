/*
 * Records usage events as JSON lines. UsageTracker stamps each event with time, app version and
 * license tier, then hands it to whichever IUsageReporter AppServices currently holds. The local
 * reporter appends one line per event to a shared queue file. Every tracking path swallows its own
 * exceptions, so a usage failure never reaches the caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    public class UsageEvent
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        /// <summary>
        /// Properties marked to ignore nulls are left out of the JSON when unset, while kind, atUtc
        /// and appVersion are always written.
        /// </summary>
        [JsonProperty("pack",      NullValueHandling = NullValueHandling.Ignore)] public string Pack { get; set; }
        [JsonProperty("control",   NullValueHandling = NullValueHandling.Ignore)] public string Control { get; set; }
        [JsonProperty("runId",     NullValueHandling = NullValueHandling.Ignore)] public string RunId { get; set; }
        [JsonProperty("atUtc")]                                                   public DateTime AtUtc { get; set; }
        [JsonProperty("seconds",   NullValueHandling = NullValueHandling.Ignore)] public int? Seconds { get; set; }
        [JsonProperty("success",   NullValueHandling = NullValueHandling.Ignore)] public bool? Success { get; set; }
        [JsonProperty("errorCode", NullValueHandling = NullValueHandling.Ignore)] public string ErrorCode { get; set; }
        [JsonProperty("stories",   NullValueHandling = NullValueHandling.Ignore)] public int? Stories { get; set; }
        [JsonProperty("system",    NullValueHandling = NullValueHandling.Ignore)] public string System { get; set; }
        [JsonProperty("systemY",   NullValueHandling = NullValueHandling.Ignore)] public string SystemY { get; set; }
        [JsonProperty("appVersion")]                                              public string AppVersion { get; set; }
        [JsonProperty("mode",      NullValueHandling = NullValueHandling.Ignore)] public string Mode { get; set; }
        [JsonProperty("allPassed", NullValueHandling = NullValueHandling.Ignore)] public bool? AllPassed { get; set; }
        [JsonProperty("sample",    NullValueHandling = NullValueHandling.Ignore)] public bool? Sample { get; set; }
        [JsonProperty("tier",      NullValueHandling = NullValueHandling.Ignore)] public string Tier { get; set; }

        /// <summary>
        /// Maps a Persian system description to a fixed label by substring tests in order: dual
        /// (دوگانه) first, then wall (دیوار), then frame (قاب). Example: text containing both
        /// دوگانه and دیوار yields a dual label, and frame text without ویژه or متوسط yields
        /// frame_ordinary. Blank input gives null, and unmatched text gives "other".
        /// </summary>
        public static string SystemLabel(string persian)
        {
            if (string.IsNullOrWhiteSpace(persian)) return null;
            string s = persian;
            if (s.Contains("دوگانه")) return s.Contains("متوسط") ? "dual_intermediate" : "dual_special";
            if (s.Contains("دیوار"))  return s.Contains("متوسط") ? "wall_intermediate"
                                          : (s.Contains("معمولی") ? "wall_ordinary" : "wall_special");
            if (s.Contains("قاب"))    return s.Contains("ویژه") ? "frame_special"
                                          : (s.Contains("متوسط") ? "frame_intermediate" : "frame_ordinary");
            return "other";
        }
    }

    public interface IUsageReporter
    {
        void Track(UsageEvent e);
        void Flush();
    }

    public class LocalUsageQueue : IUsageReporter
    {
        /// <summary>
        /// Static, so every queue instance appends under the same lock and lines from concurrent
        /// calls do not interleave.
        /// </summary>
        public static readonly object Gate = new object();

        public static string QueuePath
        {
            get { return Path.Combine(AppPaths.SharedData, "usage-queue.jsonl"); }
        }

        public void Track(UsageEvent e)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.SharedData);
                    File.AppendAllText(QueuePath, JsonConvert.SerializeObject(e) + "\n",
                        new System.Text.UTF8Encoding(false));
                }
            }
            catch { }
        }
        /// <summary>
        /// Events stay in the file; this reporter sends nothing.
        /// </summary>
        public void Flush() { }
    }

    public class UsageTracker
    {
        public void Track(UsageEvent e)
        {
            try
            {
                // Time and version always overwrite caller values, while the tier is set only when
                // a license is loaded.
                e.AtUtc = DateTime.UtcNow;
                e.AppVersion = AppServices.Version;
                var lic = AppServices.CurrentLicense;
                if (lic != null) e.Tier = lic.IsFast ? "fast" : "free";
                AppServices.UsageReporter.Track(e);
            }
            catch { }
        }

        public void Track(string kind)
        {
            Track(new UsageEvent { Kind = kind });
        }

        /// <summary>
        /// A per-install flag file marks the first run. When the file is missing, it is created
        /// with the current UTC time and "install" is tracked before "app_start"; later runs track
        /// only "app_start". If writing the flag fails, neither event is sent for that call.
        /// </summary>
        public void TrackInstallOnce()
        {
            try
            {
                string flag = Path.Combine(AppPaths.SharedData, "installed-" + AppPaths.InstallId + ".flag");
                if (!File.Exists(flag))
                {
                    Directory.CreateDirectory(AppPaths.SharedData);
                    File.WriteAllText(flag, DateTime.UtcNow.ToString("o"));
                    Track("install");
                }
                Track("app_start");
            }
            catch { }
        }

        /// <summary>
        /// Indexes 0 to 4 map to named stages; any other index, including a negative one, falls
        /// through to "booklet".
        /// </summary>
        public static string PackLabel(ChainStep step)
        {
            switch (step.Index)
            {
                case 0: return "modeling";
                case 1: return "analysis";
                case 2: return "design";
                case 3: return "foundation";
                case 4: return "drawings";
                default: return "booklet";
            }
        }
    }
}
