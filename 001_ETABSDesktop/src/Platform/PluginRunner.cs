using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ETABS.Core.Services;
using ETABS.Desktop.Services;
using Newtonsoft.Json;
using es = ETABS.Desktop.Services;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// Runs a plugin in a SEPARATE host process and never lets it crash this
    /// application (plugins are imported, untrusted code).
    ///
    /// The host takes a single JSON job file and writes a single JSON result
    /// file. The host's stdout/stderr are only log lines, so we trust the
    /// result file written to disk, never the streams.
    ///
    /// ETABS is started and found INSIDE the host. When pricing applies, a
    /// control cannot begin unless the wallet can afford it.
    /// </summary>
    public static class PluginRunner
    {
        /// <summary>
        /// If the host does not finish in this time we assume it is stuck and
        /// stop it. PAUSE requests from the plugin freeze this budget while the
        /// engineer answers.
        /// </summary>
        public static TimeSpan MaxRunTime    = TimeSpan.FromMinutes(3);

        /// <summary>
        /// A control may declare its own budget in minutes (manifest
        /// max_run_minutes) for long sweeps. It is a CEILING, not a command:
        /// it can never go below the safe default, and the hard cap keeps
        /// every control interruptible.
        /// </summary>
        public static TimeSpan MaxRunTimeCeiling = TimeSpan.FromHours(12);
        /// <summary>A pack control runs in its own context to stage its
        /// outputs in one place.</summary>
        public class PackContext
        {
            /// <summary>Per-run folder for the job/result/output.</summary>
            public string WorkFolder { get; set; }
        }

        public static TimeSpan BudgetFor(ControlManifest manifest)
        {
            if (manifest == null || manifest.MaxRunMinutes <= 0)
                return MaxRunTime;
            var declared = TimeSpan.FromMinutes(manifest.MaxRunMinutes);
            if (declared < MaxRunTime)
                return MaxRunTime;          // never below the safe default
            return declared > MaxRunTimeCeiling ? MaxRunTimeCeiling : declared;
        }

        public static string HostPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppBrand.PluginHostName);

        public static bool HostExists => File.Exists(HostPath);

        /// <summary>Stops the running control from outside (a watchdog or the
        /// user). Volatile so a watchdog thread sees a request made on the UI
        /// one.</summary>
        public static volatile bool CancelRequested;

        /// <summary>The live plugin host, killed by <see cref="CancelActive"/>.</summary>
        static Process _activeHost;
        public static void CancelActive()
        {
            CancelRequested = true;
            try { var h = _activeHost; if (h != null && !h.HasExited) h.Kill(); } catch { }
        }

        /// <summary>
        /// Fired when the plugin asks a question. The UI shows its form and
        /// returns the answer; null means "done", and with no handler the
        /// answer is "none". Nothing is remembered between calls.
        /// </summary>
        public static Func<PauseRequest, string> UserPause;

        /// <summary>ETABS preference: run it hidden instead of in front of the
        /// engineer. Governs every control that is not a shear-wall control.</summary>
        public static bool HideEtabsByDefault = false;

        /// <summary>Shear-wall family: a control that places, designs or
        /// amends walls and boundary zones in the model. ETABS is always shown
        /// for these. Detection is by id so every control of the family is
        /// covered.</summary>
        public static bool IsShearWallControl(ControlManifest manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Id)) return false;
            var id = manifest.Id.Trim().ToLowerInvariant();
            return id.Contains("shearwall") || id.Contains("wall25") ||
                   id.Contains("wallplan") || id.Contains("wallsuggest") ||
                   id.Contains("boundaryzone");
        }

        public static async Task<PluginRunResult> RunAsync(
            ControlManifest manifest,
            IDictionary<string, object> settings,
            string modelPath,
            Action<string> onLog,
            IDictionary<string, object> inputs = null,
            PackContext pack = null)
        {
            if (manifest == null)
                return PluginRunResult.Error(Lang.T("pieb558b66"));
            if (CancelRequested)
                return PluginRunResult.Error("اجرا به خواستِ شما متوقف شد.");

            if (string.IsNullOrWhiteSpace(manifest.SourceFolder) ||
                !Directory.Exists(manifest.SourceFolder))
            {
                return PluginRunResult.Error(Lang.T(""));
            }

            // A banned wallet refuses to run. The Standalone edition has no
            // wallet, no pricing and no ban.
            if (!AppBrand.Standalone && Wallet.IsBanned)
                return PluginRunResult.Error(Lang.T("pp.banned"));

            // A pack card runs its steps through PackRunner with the form's values, as ChainRunner does.
            if (manifest.IsPack && pack == null)
            {
                var run = await PackRunner.RunAsync(manifest, onLog, null, settings);
                return new PluginRunResult
                {
                    Ok = run.Ok, Stage = run.Ok ? "done" : "error", Summary = run.Summary, OutputFolder = run.OutputFolder,
                    Passed = run.Ok && run.Steps.All(s => s.Superseded || s.NotApplicable || s.Passed),
                    ModelPath = run.FinalModel ?? ProjectSession.CurrentModelPath,
                };
            }

            // A pack run is charged once for the whole pack by its caller, so
            // the member controls of a pack do not gate themselves here.
            // The Standalone edition has no wallet and no pricing at all.
            if (pack == null && !AppBrand.Standalone)
            {
                double price = PriceFor(manifest);
                if (price > 0 && Wallet.OfflineLimitReached)
                    return PluginRunResult.Error(Lang.T("pic2b31d12"));
                if (!Wallet.CanAfford(price))
                    return PluginRunResult.Error(
                        Lang.T("pi5542b02e") + price +
                        Lang.T("pi9450702a") + Wallet.Balance + Lang.T("pi873b7480"));
            }

            if (!HostExists)
            {
                return PluginRunResult.Error(Lang.T("pi477dd5fd"));
            }

            // Restore the load-case file only when it is missing, so we never
            // overwrite a file the engineer already has.
            LoadCaseBridge.SeedIfMissing();

            // Pack controls run in the pack's own context (one workdir for the
            // whole pack run); owned runs get a fresh folder per control.
            bool owned = pack == null;
            var workFolder = owned
                ? Path.Combine(Path.GetTempPath(), AppBrand.DataFolderName, "Runs",
                    Guid.NewGuid().ToString("N"))
                : pack.WorkFolder;
            Directory.CreateDirectory(workFolder);
            var jobPath    = Path.Combine(workFolder, "job.json");
            var resultPath = Path.Combine(workFolder, "result.json");
            var outputFolder = Path.Combine(workFolder, "output");

            var merged = ETABS.Desktop.Services.AppSettings.WithEngineer(settings);
            var jobInputs = inputs == null ? new Dictionary<string, object>()
                                           : new Dictionary<string, object>(inputs, StringComparer.OrdinalIgnoreCase);

            // The run tool says which edition; the code follows it.
            int code2800 = Code2800.Resolve(merged, jobInputs);
            merged["Code2800Edition"] = code2800;
            jobInputs["Code2800Edition"] = code2800;

            // Shear-wall controls always run with ETABS visible; every other
            // control follows the hide-ETABS preference.
            if (IsShearWallControl(manifest))
            {
                merged["hideEtabs"] = false;
                merged["showEtabs"] = true;
            }
            else if (HideEtabsByDefault)
            {
                merged["hideEtabs"] = true;
                merged["showEtabs"] = false;
            }

            var job = new
            {
                scriptFolder = manifest.SourceFolder,
                modelPath = modelPath ?? "",
                outputFolder,
                resultPath,
                settings = merged,
                inputs = jobInputs,
                host = HostModel.KeyOf(manifest.Host),
                hostExtension = HostModel.ExtensionFor(manifest.Host)
            };

            File.WriteAllText(jobPath, JsonConvert.SerializeObject(job, Formatting.Indented), Encoding.UTF8);

            var watch = Stopwatch.StartNew();
            try
            {
                var budget = BudgetFor(manifest);
                if (budget > MaxRunTime && onLog != null)
                {
                    onLog("سقف زمان این کنترل " + (int)budget.TotalMinutes + " دقیقه است.");
                }
                var exitCode = await StartHostAsync(jobPath, onLog, budget).ConfigureAwait(false);
                var result = ReadResult(resultPath, exitCode);
                watch.Stop();
                if (!owned)
                {
                    result.OutputFolder = outputFolder;
                    return result;
                }
                result.OutputFolder = PreserveOutputs(manifest, outputFolder, onLog);
                result.ModelPath    = PreservedModelPath(result.ModelPath, outputFolder, result.OutputFolder);

                ReportRun(manifest, modelPath, result, (int)watch.Elapsed.TotalSeconds);
                return result;
            }
            catch (Exception ex)
            {
                watch.Stop();
                var failed = PluginRunResult.Error(es.Lang.T("pifa2e0160") + ex.Message);
                if (owned) ReportRun(manifest, modelPath, failed, (int)watch.Elapsed.TotalSeconds);
                return failed;
            }
            finally
            {
                if (owned) TryCleanup(workFolder);
            }
        }

        /// <summary>
        /// Plugins write everything into a per-run temp folder that is deleted
        /// in <c>finally</c>, so without this the engineer's outputs are
        /// destroyed the instant the run ends. Copy them to the output tree
        /// and return that folder, or null when there is nothing to keep.
        /// </summary>
        private static string PreserveOutputs(ControlManifest manifest, string outputFolder, Action<string> onLog)
        {
            try
            {
                if (!Directory.Exists(outputFolder)) return null;
                var entries = Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories);
                if (entries.Length == 0) return null;

                var paths = new OutputPathService();
                var destination = paths.CreateOutputFolder(SafeName(manifest));
                foreach (var file in entries)
                {
                    var relative = file.Substring(outputFolder.Length).TrimStart('\\', '/');
                    var target = Path.Combine(destination, relative);
                    var parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    File.Copy(file, target, overwrite: true);
                }
                if (onLog != null) onLog(es.Lang.T("pib7967e45") + destination);
                return destination;
            }
            catch (Exception ex)
            {
                // A preservation failure must not turn the run into an error
                // or hide the real result.
                if (onLog != null) onLog(es.Lang.T("pid5287c67") + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A model written inside the temp output folder is mapped into the
        /// preserved copy; a path outside the output folder is kept when the
        /// file exists.
        /// </summary>
        private static string PreservedModelPath(string tempModelPath, string outputFolder, string preservedFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tempModelPath)) return null;
                if (string.IsNullOrWhiteSpace(outputFolder)) return null;
                if (string.IsNullOrWhiteSpace(preservedFolder)) return null;

                var full = Path.GetFullPath(tempModelPath);
                var root = Path.GetFullPath(outputFolder);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return File.Exists(full) ? full : null;

                var relative = full.Substring(root.Length).TrimStart('\\', '/');
                if (relative.Length == 0) return null;
                var mapped = Path.Combine(preservedFolder, relative);
                return File.Exists(mapped) ? mapped : null;
            }
            catch
            {
                // Preservation is best-effort.
                return null;
            }
        }

        /// <summary>Hands a finished run to the post-control hooks. Never
        /// blocks or fails the engineer's run.</summary>
        private static void ReportRun(ControlManifest manifest, string modelPath, PluginRunResult result, int seconds)
        {
            // The Standalone edition reports nothing.
            if (AppBrand.Standalone) return;
            try
            {
                var safe = SafeName(manifest);
                var runId = string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}",
                    safe, DateTime.UtcNow, Guid.NewGuid().ToString("N").Substring(0, 6));
                if (IsSuccess(result))
                {
                    PostControlHooks.OnControlSucceeded(
                        safe, runId, modelPath ?? "", result.OutputFolder ?? "", seconds, PriceFor(manifest));
                }
                else
                {
                    PostControlHooks.OnControlFailed(safe, runId, seconds);
                }
            }
            catch
            {
                // Any error in the hooks must never surface to the engineer.
            }
        }

        /// <summary>
        /// Freshest-first ordering for the run lists: the plugin an engineer
        /// just created or imported is the one they see first. Built-ins keep
        /// their curated order and sit after everything else.
        /// </summary>
        public static int CompareForFreshness(ControlManifest a, ControlManifest b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            // A built-in is PINNED below every other plugin, however fresh.
            if (a.IsBuiltIn != b.IsBuiltIn)
                return a.IsBuiltIn ? 1 : -1;

            if (a.IsBuiltIn)
            {
                // The shipped order first, then the title.
                var oa = a.Order ?? int.MaxValue;
                var ob = b.Order ?? int.MaxValue;
                if (oa != ob) return oa.CompareTo(ob);
                return string.Compare(a.Title ?? a.Key, b.Title ?? b.Key, StringComparison.CurrentCulture);
            }

            var ta = TimeOf(a);
            var tb = TimeOf(b);
            if (ta != tb) return tb.CompareTo(ta);            // newest first

            // On a tie, the engineer's OWN plugin wins over a downloaded one.
            bool minea = IsMine(a), mineb = IsMine(b);
            if (minea != mineb) return minea ? -1 : 1;
            return string.Compare(a.Title ?? a.Key, b.Title ?? b.Key, StringComparison.CurrentCulture);
        }

        /// <summary>True when this plugin carries the engineer's own hardware
        /// id as its author or root author.</summary>
        public static bool IsMine(ControlManifest m)
        {
            if (m == null || m.IsBuiltIn) return false;
            var me = Identity.Hwid;
            if (string.IsNullOrWhiteSpace(me)) return false;
            return Same(m.AuthorHwid, me) || Same(m.RootHwid, me);
        }

        private static bool Same(string owner, string me)
            => !string.IsNullOrWhiteSpace(owner) &&
               string.Equals(owner.Trim(), me, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The freshest of a plugin's times: the folder's own time, or the
        /// manifest's if that is later. MinValue means "unknown" and sorts
        /// last.
        /// </summary>
        public static DateTime TimeOf(ControlManifest m)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.SourceFolder)) return DateTime.MinValue;
            try
            {
                if (!Directory.Exists(m.SourceFolder)) return DateTime.MinValue;
                var t = Directory.GetLastWriteTimeUtc(m.SourceFolder);
                var manifest = Path.Combine(m.SourceFolder, "manifest.json");
                if (File.Exists(manifest))
                {
                    var mt = File.GetLastWriteTimeUtc(manifest);
                    if (mt > t) t = mt;
                }
                return t;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        // The price of a plugin is what the central price book says. A
        // manifest's declared price counts only for plugins the price book
        // does not list.

        /// <summary>Price by id or key - for the run panel, which holds ids.</summary>
        public static double PriceForKey(string idOrKey)
        {
            try
            {
                return !ControlRegistry.TryGet(idOrKey, out var m)
                    ? 0d                     // unknown control = free
                    : PriceFor(m);
            }
            catch
            {
                return 0d;                   // pricing must never throw at the run-time gate
            }
        }

        public static double PriceFor(ControlManifest manifest)
        {
            if (manifest == null) return 0d;
            var listed = ETABS.Core.Services.PriceBook.Of(manifest.Id);
            if (listed.HasValue) return listed.Value;
            if (manifest.Price <= 0) return 0d;

            // Whoever wrote the control pays nothing to run it.
            var myHwid = Identity.Hwid;
            if (Mine(manifest.AuthorHwid, myHwid)) return 0d;
            if (Mine(manifest.RootHwid, myHwid)) return 0d;
            return manifest.Price;
        }

        public static double? PriceForDisplay(ControlManifest manifest)
        {
            // The known price from the price book's cache, or zero when the
            // control is mine. UNKNOWN otherwise: the manifest's own declared
            // price is not shown as a confident figure.
            if (manifest == null) return null;
            var known = ETABS.Core.Services.PriceBook.Cached(manifest.Id);
            if (known.HasValue) return known.Value;
            if (IsMine(manifest)) return 0d;  // yours is free
            return null;
        }

        /// <summary>The price book's listed price for listing rows, or null
        /// when the control has no listed price.</summary>
        public static double? ListedPriceFor(ControlManifest manifest)
        {
            if (manifest == null) return null;
            return ETABS.Core.Services.PriceBook.ListedOf(manifest.Id);
        }

        private static bool Mine(string owner, string me)
            => !string.IsNullOrWhiteSpace(owner) &&
               string.Equals(owner.Trim(), me, StringComparison.OrdinalIgnoreCase);

        public static bool IsSuccess(PluginRunResult result)
        {
            return result != null && result.Ok && string.Equals(result.Stage, "done", StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeName(ControlManifest manifest)
        {
            var raw = manifest == null ? null : AppBrand.RunFolderName(manifest.Id);
            if (string.IsNullOrWhiteSpace(raw) && manifest != null) raw = manifest.Key;
            if (string.IsNullOrWhiteSpace(raw)) raw = "plugin";
            var sb = new StringBuilder();
            foreach (var ch in raw)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.' ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Starts the host process and returns its exit code asynchronously,
        /// so the UI thread is never blocked. The watchdog kills a stuck host
        /// after the budget and the run then fails normally.
        /// </summary>
        private static Task<int> StartHostAsync(string jobPath, Action<string> onLog, TimeSpan budget)
        {
            var tcs = new TaskCompletionSource<int>();
            var psi = new ProcessStartInfo
            {
                FileName = HostPath,
                Arguments = "\"" + jobPath + "\"",
                UseShellExecute = false,        // capture output, no console window
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            // Tell the host this product's identity and runs root; the country
            // is passed only when it differs from the default.
            psi.EnvironmentVariables["APP_BRAND_NAME"]  = AppBrand.ProductName;
            psi.EnvironmentVariables["APP_BRAND_LOGO"]  = AppBrand.ProductLogo;
            psi.EnvironmentVariables["APP_RUNS_ROOT"]   = AppBrand.RunsRoot;
            if (!AppBrand.SameCountry("ir"))
                psi.EnvironmentVariables["APP_CODE_COUNTRY"] = AppBrand.Country;

            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            Timer watchdogTimer = null;
            // Budget accounting: PAUSE requests freeze the watchdog and add the
            // pause time back, so waiting for the engineer never kills the run.
            var runClock = Stopwatch.StartNew();
            var paused = TimeSpan.Zero;
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                var line = e.Data;
                if (line.StartsWith("LOG ", StringComparison.Ordinal))
                    line = line.Substring(4);

                if (line.StartsWith("⏸PAUSE ", StringComparison.Ordinal))
                {
                    // A module asking a question. The watchdog freezes for the
                    // whole pause; the answer goes back through the reply file.
                    PauseRequest request = null;
                    try { request = JsonConvert.DeserializeObject<PauseRequest>(
                        line.Substring("⏸PAUSE ".Length)); } catch { }
                    if (request == null || string.IsNullOrWhiteSpace(request.Reply))
                        return;   // no reply file: nothing to complete

                    // Off the reader thread: the pause UI must not freeze the
                    // plugin's own output stream.
                    Task.Run(() =>
                    {
                        if (watchdogTimer != null) watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        var pauseStarted = runClock.Elapsed;
                        string answer;
                        try { answer = UserPause != null ? (UserPause(request) ?? "done") : "none"; }
                        catch { answer = "none"; }
                        paused += runClock.Elapsed - pauseStarted;

                        // "stop" cancels the run: the reply is not written and
                        // the host is killed.
                        if (answer == "stop")
                        {
                            CancelActive();
                            return;
                        }

                        try { File.WriteAllText(request.Reply, answer, Encoding.ASCII); }
                        catch { }

                        // Re-arm the watchdog with the unused budget, but never
                        // less than a five-minute floor.
                        var remaining = budget - (runClock.Elapsed - paused);
                        var floor = TimeSpan.FromMinutes(5);
                        if (remaining < floor) remaining = floor;
                        if (watchdogTimer != null)
                            watchdogTimer.Change(remaining, Timeout.InfiniteTimeSpan);
                    });
                    return;
                }

                if (onLog != null) onLog(line);
            };
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data) && onLog != null
                    && !PackRunner.HarmlessEtabsLine(e.Data))
                {
                    onLog(es.Lang.T("piedf7507c") + e.Data);
                }
            };
            process.Exited += (s, e) => { try { tcs.TrySetResult(process.ExitCode); } catch { tcs.TrySetResult(-1); } finally { process.Dispose(); } };

            process.Start();
            _activeHost = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Watchdog: if the host is still running after the budget it is
            // considered unrecoverable - kill it so the UI never hangs.
            watchdogTimer = new Timer(_ =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        if (onLog != null) onLog(es.Lang.T("pica0730c4"));
                        process.Kill();
                        // Exited will fire and complete the task.
                    }
                }
                catch { }
            }, null, budget, Timeout.InfiniteTimeSpan);

            return tcs.Task.ContinueWith(t =>
            {
                watchdogTimer.Dispose();
                return t.Result;
            });
        }

        private static PluginRunResult ReadResult(string resultPath, int exitCode)
        {
            if (!File.Exists(resultPath))
                return PluginRunResult.Error(es.Lang.T("pi6743f778") + exitCode + "). " + es.Lang.T("pieb26a031"));

            try
            {
                var json = File.ReadAllText(resultPath, Encoding.UTF8);
                return JsonConvert.DeserializeObject<PluginRunResult>(json) ?? PluginRunResult.Error(es.Lang.T("pie1ca03f4"));
            }
            catch (Exception ex)
            {
                return PluginRunResult.Error(es.Lang.T("pi37295a9e") + ex.Message);
            }
        }

        private static void TryCleanup(string folder)
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }
    }
}
