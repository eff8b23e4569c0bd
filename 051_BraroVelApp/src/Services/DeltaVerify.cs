using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ETABS.Desktop.Platform;
using ETABS.Core.Services;

namespace BraroVel.App.Services
{
    /// <summary>
    /// DELTA — run → verify → automatic correction, up to <see cref="MaxRounds"/> iterations.
    /// The plugin never constructs a correction: every pass comes from the design program
    /// and ends with the host confirming it by its own computation.
    /// </summary>
    public class DeltaVerify
    {
        public const int MaxRounds = 3;

        private readonly DeltaConnector _c;
        private readonly Action<string> _say;
        private readonly string _work;

        /// <summary>
        /// Called when the walls need designing, which the API does not expose: ETABS is
        /// opened on the copied model, the user designs the walls, and the plugin re-reads
        /// the saved model. Receives the model path; returns false when the run is stopped.
        /// </summary>
        public Func<string, bool> WallDesign;
        /// <summary>True when the model's objects are steel-class (columns/beams offered as W).</summary>
        public bool IsSteel;
        public double SteelPriceKg;
        public double ConcretePriceM3;
        /// <summary>A previously exported bundle, reused instead of exporting again.</summary>
        public string CachedBundle;
        public string LastBundleDir;
        /// <summary>Set when a job id exists, for later reattachment.</summary>
        public string LastJobId;
        /// <summary>The model the optimization started from — written to pending jobs.</summary>
        private string _currentModel;

        /// <summary>One id per run, sent with every client log.</summary>
        public string SessionId { get; private set; }

        /// <summary>The stage last raised through <see cref="Phase"/>.</summary>
        public int CurrentPhase { get; private set; } = 1;
        public event Action<int> Phase;
        public event Action<string> JobIdReady;
        public event Action<string> BundleReady;
        /// <summary>Raised the moment a server step finishes (carries the full step list), so
        /// the UI can draw each bar as soon as it is done instead of after the whole run.</summary>
        public event Action<List<DeltaStepTelemetry>> StepsUpdated;

        /// <summary>"optimize" (default) — or "dominance", where the design is applied
        /// once, without verification rounds.</summary>
        public string Mode = "optimize";
        public DeltaVerify(string workFolder, Action<string> say)
        {
            _work = workFolder;
            // One id per run, sent with every client log.
            SessionId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            CurrentPhase = 1; // design stage
            // A null callback becomes a no-op, so _say is never null.
            _say = say ?? (_ => {});
            _c = new DeltaConnector(workFolder, _say);
            // Connector phases go through Raise, so CurrentPhase follows them too.
            _c.Phase += i => Raise(i);
        }

        public static string MissingMessage => DeltaConnector.MissingMessage;

        public async Task<DeltaRunResult> RunAsync(
            string model, IDictionary<string, object> form)
        {
            _currentModel = model;

            // Start ping, awaited after the run.
            var startTask = ReportLogAsync("start", null, null);

            DeltaRunResult res;
            try
            {
                res = await RunCoreAsync(model, form);
            }
            catch (Exception ex)
            {
                AppLog.Write("delta run exception: " + ex);
                res = Fail("خطای غیرمنتظره در فرآیند بهینه‌سازی: " + ex.Message);
                await ReportLogAsync("error", ex.ToString(), _c.LastExitCode);
                return res;
            }

            // Let the start ping finish.
            try { await startTask; } catch { }

            // Each run sends one closing log: cancelled, error with the reason, or done with exit
            // code 0.
            if (res.Cancelled)
                await ReportLogAsync("cancelled", res.Reason, _c.LastExitCode);
            else if (res.Reason != null)
                await ReportLogAsync("error", res.Reason, _c.LastExitCode);
            else
                await ReportLogAsync("done", null, 0);
            return res;
        }

        private async Task<DeltaRunResult> RunCoreAsync(
            string model, IDictionary<string, object> form)
        {
            // The exporter is needed on both paths. The local designer is needed only when no
            // server is configured.
            if (DeltaConnector.ExportExe == null)
                return Fail("deltaexport.exe (خروجی‌گیرِ دلتا) پیدا نشد؛ برای ساختِ بسته لازم است. مسیرش را در تنظیمات بدهید.");
            // The design pass needs EITHER the server or a local designer.
            // If the server is configured we don't need designlib at all.
            if (!DeltaServerClient.Configured)
            {
                if (DeltaConnector.DesignExe == null)
                    return Fail(DeltaConnector.MissingMessage);
            }
            _currentModel = model;

            var res = new DeltaRunResult();

            string bundleDir;
            // A cached bundle is reused only while it still holds manifest.json; otherwise a fresh
            // export is made.
            if (!string.IsNullOrWhiteSpace(CachedBundle)
                && File.Exists(Path.Combine(CachedBundle, "manifest.json")))
            {
                bundleDir = CachedBundle;
                _say("دلتا: استفادهٔ مجدد از بستهٔ آماده (نیاز به بازکردن مجدد ایتبس نیست).");
            }
            else
            {
                var exportRes = await _c.ExportAsync(model, form,
                    changes: null, design: false, name: "bundle");
                if (!exportRes.Ok) return Fail(exportRes);
                bundleDir = exportRes.Dir;
            }
            LastBundleDir = bundleDir;
            res.Bundle = bundleDir;
            // Listener exceptions are swallowed so that a UI handler cannot stop the run.
            try { BundleReady?.Invoke(bundleDir); } catch { }

            // The design pass runs on the server when one is configured; locally
            // otherwise. The rest of the method is unbranched.
            var design = await DesignStepAsync(bundleDir, null, "design1");
            if (!design.Ok) return Fail(design);
            res.Design = design.Dir;
            var prior = Path.Combine(design.Dir, "changes.csv");
            if (!File.Exists(prior))
                return Fail("دلتا تغییرها را ننوشت (changes.csv نیست).");

            // A null Mode compares as empty and runs the optimize loop. Any mode starting with
            // "dominance", in any letter case, takes the single-pass branch.
            if ((Mode ?? "").StartsWith("dominance",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Dominance is a single pass: the design is applied once,
                // without verification rounds.
                res.Rounds = 1;
                Raise(3);
                var applyRes = await _c.ExportAsync(model, form,
                    changes: prior, design: false, name: "apply-dom");
                if (applyRes.Cancelled) return Stopped(res);
                if (!applyRes.Ok) return Fail(applyRes);
                res.Verify = applyRes.Dir;
                var fm = Path.Combine(applyRes.Dir, "model", "model.EDB");
                if (File.Exists(fm)) res.FinalModel = fm;
                res.Verdict = new DeltaVerdict { PackPass = DeltaConnector.Passed(design.Dir) };
                // LastJobId is only assigned in the server design path.
                if (!string.IsNullOrWhiteSpace(LastJobId))
                {
                    await DeltaServerClient.AckAsync(LastJobId);
                    DeltaPendingStore.Remove(LastJobId);
                }
                return res;
            }

            for (int round = 1; round <= MaxRounds; round++)
            {
                res.Rounds = round;
                // Phases used: 2 for design, 3 for the apply/verify export, 4 for manual walls, 5
                // for the verdict. Phase 3 is raised again at the start of every round.
                Raise(3);

                // Re-export with the prior design applied so its result is checked by the host.
                // Pass the server's section sizes so the engine doesn't recompute them.
                var seismicPath = Path.Combine(design.Dir, "seismic.csv");
                var verifyRes = await _c.ExportAsync(model, form,
                    changes: prior, design: true, name: "verify" + round,
                    seismic: File.Exists(seismicPath) ? seismicPath : null);
                if (verifyRes.Cancelled) return Stopped(res);
                if (!verifyRes.Ok) return Fail(verifyRes);
                res.Verify = verifyRes.Dir;

                // Walls cannot be designed through the API: when the verified model has
                // wall piers, ETABS is opened on the copy for the user to design them.
                if (!IsSteel && HasWalls(verifyRes.Dir) && WallDesign != null)
                {
                    Raise(4);
                    _say("دلتا: طراحیِ دیوار در ایتبس لازم است (API ندارد).");
                    var wallChanges = Path.Combine(verifyRes.Dir, "changes.csv");
                    // Keeps a changes.csv beside the verified bundle. The current design's file is
                    // copied only when none exists, never over one.
                    if (!File.Exists(wallChanges)) File.Copy(prior, wallChanges);
                    bool opened = OpenEtabs(_c.LastModel);
                    _say(opened
                        ? "دلتا: ایتبس روی مدلِ کپی باز شد. طراحیِ دیوار را اجرا کنید، Ctrl+S بزنید و ایتبس را ببندید، بعد «اتمام طراحی دیوار»."
                        : "دلتا: باز کردنِ ایتبس ممکن نشد؛ طراحیِ دیوار انجام نمی‌شود.");
                    if (opened)
                    {
                        if (!WallDesign(_c.LastModel))
                        {
                            _say("دلتا: اجرا متوقف شد؛ ایتبسِ بازِ مدلِ کپی را خودتان ببندید.");
                            // CloseEtabs is skipped on this path, so the opened ETABS stays
                            // running and _etabsPid keeps its id.
                            return Stopped(res);
                        }
                        // Waits for the opened ETABS to exit before exporting the same copy again.
                        CloseEtabs(_c.LastModel);
                        // The saved copy already holds the wall design, so it is exported with no
                        // prior changes. A failed export is reported but not fatal: res.Verify
                        // then stays on the earlier verify folder, and the verdict below uses it.
                        var post = await _c.ExportAsync(_c.LastModel, form,
                            changes: null, design: true, name: "verify-walls" + round, seismic: null);
                        if (post.Ok) res.Verify = post.Dir;
                        else _say("دلتا: خروجیِ پس از طراحیِ دیوار گرفته نشد: " + post.Reason);
                    }
                }

                Raise(5);
                var verdictRes = await VerdictStepAsync(res.Verify, design.Dir);
                if (verdictRes.Cancelled) return Stopped(res);
                if (!verdictRes.Ok)
                    _say("دلتا: حکمِ ایتبس ساخته نشد (اطلاعاتی): " + verdictRes.Reason);
                // The verdict is read even when the step above failed; that failure is only
                // reported as informational.
                res.Verdict = DeltaVerdict.Read(res.Verify, design.Dir);

                // The ?? keeps Path.Combine from throwing when res.Verify is null.
                var fm = Path.Combine(res.Verify ?? "", "model", "model.EDB");
                if (File.Exists(fm)) res.FinalModel = fm;

                _say("دلتا: " + res.Verdict.Describe());
                if (res.Verdict.Ok) return res;

                // The last round fetches no new design. The loop ends with the last verdict and
                // FinalModel and with Reason still null, so RunAsync sends "done" even when that
                // verdict failed.
                if (round == MaxRounds) break;

                // Verification failed: design again, starting from the prior changes.
                Raise(2);
                _say($"دلتا: حکم رد داد؛ دورِ {round + 1} اصلاح…");
                // Each redesign starts from the same bundle, with the last changes.csv as prior.
                var design2 = await DesignStepAsync(bundleDir, prior, "design" + (round + 1));
                if (design2.Cancelled) return Stopped(res);
                if (!design2.Ok) return Fail(design2);
                design = design2;
                res.Design = design2.Dir;
                prior = Path.Combine(design2.Dir, "changes.csv");
                if (!File.Exists(prior)) return Fail("دلتا در دورِ بعد تغییرها را ننوشت.");
            }

            return res;
        }

        // ------------------------------------------------------------------
        // Design step — server or local behind ONE exit code and ONE changes.csv.
        // Everything downstream (the export re-run, the host check) reads only
        // the contract, so the server and the local designer are interchangeable
        // from this point on.
        // ------------------------------------------------------------------
        /// <summary>Returns a <see cref="DeltaStepResult"/> shaped exactly like a local
        /// designer run — same exit code, same outputs folder, same changes.csv.
        /// The server ends it the same way the designer does; nothing below this
        /// needs to know it ran on another machine.</summary>
        private async Task<DeltaStepResult> DesignStepAsync(string bundle, string prior, string name)
        {
            if (!DeltaServerClient.Configured)
                return await _c.DesignAsync(bundle, prior, name, Mode, SteelPriceKg, ConcretePriceM3);

            // --- server path -------------------------------------------------
            // Send the exported bundle, receive a job id to poll, and return a
            // shape identical to the local designer's output so the rest of the
            // flow doesn't change.
            var outDir = Path.Combine(_work, name);
            // The output folder is emptied so that files from an earlier step of the same name
            // cannot pass for this job's downloads. A delete failure is ignored, and
            // CreateDirectory keeps the existing folder.
            try { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); } catch { }
            Directory.CreateDirectory(outDir);

            string zip = Path.Combine(_work, name + "-send.zip");
            // On a redesign, prior.csv is written into the bundle folder itself, overwriting it
            // each round. The first design passes no prior and adds none.
            if (!string.IsNullOrWhiteSpace(prior) && File.Exists(prior))
            {
                var priorCopy = Path.Combine(bundle, "prior.csv");
                File.Copy(prior, priorCopy, true);
            }
            DeltaServerClient.ZipForUpload(bundle, zip);

            var lic = AppServices.CurrentLicense;
            Raise(2);
            // Integer division by 1048576 shows whole megabytes, so a 3.9 MB zip shows as 3.
            _say("دلتا: فرستادنِ بسته به سرور (" + (new FileInfo(zip).Length/1048576) + " MB)…");

            string id;
            try
            {
                id = await DeltaServerClient.SubmitAsync(zip,
                    Mode ?? "optimize",
                    lic?.InstallId, lic?.LicenseKey, DeviceId.Value,
                    null,
                    System.IO.Path.GetFileName(_currentModel ?? ""),
                    SteelPriceKg, ConcretePriceM3);
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "خطای ارسال به سرور دلتا: " + ex.Message };
            }

            LastJobId = id;
            JobIdReady?.Invoke(id);

            // The job is recorded before polling, so a run that stops while waiting can be picked
            // up later by job id.
            DeltaPendingStore.Add(new DeltaPendingJob
            {
                JobId = id,
                ModelPath = _currentModel ?? "",
                WorkDir = _work,
                Kind = Mode ?? "optimize",
                CreatedUtc = DateTime.UtcNow.ToString("o"),
            });
            try { File.Delete(zip); } catch { }

            DeltaJobStatus st;
            try
            {
                st = await DeltaServerClient.WaitAsync(id, _say,
                    () => PluginRunner.CancelRequested, timeoutMinutes: 90,
                    onStatus: s => { if (s != null && s.Steps != null && s.Steps.Count > 0) StepsUpdated?.Invoke(s.Steps); });
            }
            catch (OperationCanceledException)
            {
                return new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" };
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "خطا در ارتباط با سرور (کد پیگیری: " + TrackCodeOf(id) + "): " + ex.Message };
            }

            // Any status other than "done" is a failure. The server's error text is used when
            // present; otherwise the message carries the track code.
            if (st.Status != "done")
            {
                return new DeltaStepResult { Reason = st.Error ?? ("خطا در پردازش سرور (کد پیگیری: " + TrackCodeOf(id) + ")") };
            }

            // Files the host needs → outputs folder. The rest stay on the server.
            bool gotChanges = await DeltaServerClient.DownloadAsync(id, "changes", Path.Combine(outDir, "changes.csv"));
            if (!gotChanges)
                return new DeltaStepResult { Reason = "دریافت نتیجه از سرور کامل نشد (کد پیگیری: " + TrackCodeOf(id) + ")." };
            await DeltaServerClient.DownloadAsync(id, "seismic", Path.Combine(outDir, "seismic.csv"));
            await DeltaServerClient.DownloadAsync(id, "report", Path.Combine(outDir, "report.html"));
            await DeltaServerClient.DownloadAsync(id, "predicted", Path.Combine(outDir, "predicted.csv"));
            bool gotSummary = await DeltaServerClient.DownloadAsync(id, "summary", Path.Combine(outDir, "summary.csv"));
            // When the server sends no summary, a two-line one is written from the job status:
            // pass,1 or pass,0, then the job id. It is written without a BOM, so the first key
            // reads as plain "pass".
            if (!gotSummary)
            {
                File.WriteAllText(Path.Combine(outDir, "summary.csv"),
                    "pass," + (st.Pass == true ? "1" : "0") + Environment.NewLine + "server," + id + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }

            // The job is acknowledged and dropped from the pending store only after changes.csv is
            // on disk. Any earlier return leaves the job listed for ResumeJobAsync.
            await DeltaServerClient.AckAsync(id);
            DeltaPendingStore.Remove(id);
            _say(st.Pass == true
                ? "دلتا: طرح بهینه با موفقیت از سرور دریافت شد (" + st.Seconds.ToString("0") + " ثانیه)."
                : "دلتا: طرح از سرور دریافت شد (همراه با تذکرهای آیین‌نامه‌ای در گزارش؛ " + st.Seconds.ToString("0") + " ثانیه)."); 
            return new DeltaStepResult { Dir = outDir, Code = 0 };
        }

        /// <summary>The short code the user quotes: the characters after the last dash. Falls back to the last 6 chars, then the id itself.</summary>
        public static string TrackCodeOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            int dash = id.LastIndexOf('-');
            // Example: "abc-7f3e9k" gives "7f3e9k". A trailing dash, as in "abcdefgh-", fails the
            // length test and falls through: that gives "defgh-", and "abcdefgh" gives "cdefgh".
            // Ids of six characters or fewer come back whole.
            if (dash >= 0 && dash + 1 < id.Length) return id.Substring(dash + 1);
            if (id.Length <= 6) return id;
            return id.Substring(id.Length - 6);
        }

        /// <summary>Continue where the last run stopped: the server's changes.csv
        /// is applied directly to the source model — no new optimization, no new bundle.</summary>
        public async Task<DeltaRunResult> ResumeJobAsync(string jobId, string model,
            IDictionary<string, object> form, string mode)
        {
            if (DeltaConnector.ExportExe == null)
                return Fail("deltaexport.exe پیدا نشد.");
            var res = new DeltaRunResult();
            // Keyed by job id and not cleared, so resuming the same job again writes into the same
            // folder.
            var outDir = Path.Combine(_work, "resumed-" + jobId);
            Directory.CreateDirectory(outDir);

            Raise(2);
            DeltaJobStatus st;
            try
            {
                st = await DeltaServerClient.WaitAsync(jobId, _say,
                    () => PluginRunner.CancelRequested, 90, null);
            }
            catch (OperationCanceledException)
            {
                return Stopped(res);
            }
            catch (Exception ex)
            {
                return Fail("خطا در دریافت وضعیت از سرور: " + ex.Message);
            }
            // A job that ended in any state other than done cannot be resumed, so its pending
            // entry is removed. A failed download below keeps the entry.
            if (st.Status != "done")
            {
                DeltaPendingStore.Remove(jobId);
                return Fail("کار روی سرور ناموفق بود: " + (st.Error ?? st.Status));
            }

            var chPath = Path.Combine(outDir, "changes.csv");
            bool gotChanges = await DeltaServerClient.DownloadAsync(jobId, "changes", chPath);
            if (!gotChanges)
                return Fail("فایل changes.csv روی سرور پیدا نشد (ممکن است بیش از ۴ روز گذشته باشد).");
            await DeltaServerClient.DownloadAsync(jobId, "seismic", Path.Combine(outDir, "seismic.csv"));
            await DeltaServerClient.DownloadAsync(jobId, "report", Path.Combine(outDir, "report.html"));
            await DeltaServerClient.DownloadAsync(jobId, "summary", Path.Combine(outDir, "summary.csv"));
            res.Design = outDir;

            Raise(3);
            var seismicPath = Path.Combine(outDir, "seismic.csv");
            var applyRes = await _c.ExportAsync(model, form,
                changes: chPath, design: false, name: "apply-resumed",
                seismic: File.Exists(seismicPath) ? seismicPath : null);
            if (!applyRes.Ok) return Fail(applyRes);
            res.Verify = applyRes.Dir;
            res.Rounds = 1;
            var fm = Path.Combine(applyRes.Dir, "model", "model.EDB");
            if (File.Exists(fm)) res.FinalModel = fm;
            // A resumed job is applied once with no host verification round. PackPass comes only
            // from the downloaded files.
            res.Verdict = new DeltaVerdict { PackPass = DeltaConnector.Passed(outDir) };
            await DeltaServerClient.AckAsync(jobId);
            DeltaPendingStore.Remove(jobId);
            return res;
        }

        // ------------------------------------------------------------------
        // Verdict — computed locally or on the server, and written as
        // verify-report.md inside the verify bundle.
        // ------------------------------------------------------------------
        private async Task<DeltaStepResult> VerdictStepAsync(string verifyBundle, string designOut)
        {
            if (!DeltaServerClient.Configured)
                return await _c.VerdictAsync(verifyBundle, designOut);

            // Stage a small bundle (the verify tables + spec + manifest, and the
            // design tables), zip, send, download.
            string stage = Path.Combine(_work, "verdict-" + DateTime.Now.ToString("HHmmss"));
            // The stage name carries only hours, minutes and seconds, so a verdict started in the
            // same second would find this folder already there.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            var verifyStage = Path.Combine(stage, "verify");
            var verifyTables = Path.Combine(verifyStage, "tables");
            Directory.CreateDirectory(verifyTables);
            // Every exported table goes to the server except the element tables.
            var srcTables = Path.Combine(verifyBundle, "tables");
            if (Directory.Exists(srcTables))
                foreach (var f in Directory.GetFiles(srcTables))
                {
                    var nm = Path.GetFileName(f);
                    // The element tables dominate the size and are left out.
                    if (System.Text.RegularExpressions.Regex.IsMatch(
                            nm, @"^Element[_ ](Forces|Stresses|Strains|Joint)")) continue;
                    File.Copy(f, Path.Combine(verifyTables, nm), true);
                }
            // The specification and manifest travel with the tables.
            foreach (var f in new[] { "design-spec.txt", "_pack_values.json", "manifest.json" })
            {
                var p = Path.Combine(verifyBundle, f);
                if (File.Exists(p)) File.Copy(p, Path.Combine(verifyStage, f), true);
            }

            var designStage = Path.Combine(stage, "design");
            Directory.CreateDirectory(designStage);
            foreach (var f in new[] { "predicted.csv", "summary.csv", "sections.csv", "changes.csv" })
            {
                var p = Path.Combine(designOut, f);
                if (File.Exists(p)) File.Copy(p, Path.Combine(designStage, f), true);
            }

            string zip = Path.Combine(_work, "verdict-send.zip");
            // ZipFile.CreateFromDirectory throws when the target file exists, so a zip left by an
            // earlier verdict is removed first.
            if (File.Exists(zip)) File.Delete(zip);
            System.IO.Compression.ZipFile.CreateFromDirectory(
                stage, zip, System.IO.Compression.CompressionLevel.Optimal, false);

            var lic = AppServices.CurrentLicense;
            Raise(5);
            _say("دلتا: فرستادنِ بستهٔ تأیید به سرور…");

            string id;
            try
            {
                id = await DeltaServerClient.SubmitAsync(zip, "verdict",
                    lic?.InstallId, lic?.LicenseKey, DeviceId.Value,
                    null, "", 0, 0);
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "سرورِ دلتا: " + ex.Message };
            }
            // The stage folder and zip are only removed after a successful submit; a submit
            // failure leaves both in the work folder.
            try { File.Delete(zip); } catch { }
            try { Directory.Delete(stage, true); } catch { }

            DeltaJobStatus st;
            try
            {
                // Cancel is its own outcome, not a failure.
                st = await DeltaServerClient.WaitAsync(id, _say,
                    () => PluginRunner.CancelRequested, timeoutMinutes: 90,
                    onStatus: s => { if (s != null && s.Steps != null && s.Steps.Count > 0) StepsUpdated?.Invoke(s.Steps); });
            }
            catch (OperationCanceledException)
            {
                return new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" };
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "سرورِ دلتا: " + ex.Message };
            }
            if (st.Status != "done")
                return new DeltaStepResult { Reason = "سرورِ دلتا: " + (st.Error ?? st.Status) };

            // The report goes inside the verify bundle, the same place the local verdict writes
            // it, so the verdict read afterwards does not depend on where the step ran.
            var verdictPath = Path.Combine(verifyBundle, "verify-report.md");
            bool got = await DeltaServerClient.DownloadAsync(id, "verdict", verdictPath);
            if (!got)
                return new DeltaStepResult { Reason = "گزارشِ حکم از سرور نرسید." };
            // Server log sits next to the verdict; its result is not checked.
            await DeltaServerClient.DownloadAsync(id, "log",
                Path.Combine(verifyBundle, "server-log.txt"));
            _say("دلتا: حکم از سرور آمد.");
            return new DeltaStepResult { Dir = verifyBundle, Code = 0 };
        }

        private int _etabsPid;

        /// <summary>Open the copy in ETABS, remembering the process. Returns false when the
        /// program or the path cannot be resolved.</summary>
        private bool OpenEtabs(string model)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(model) || !File.Exists(model)) return false;
                var exe = EtabsPath.Resolve();
                if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return false;
                var p = System.Diagnostics.Process.Start(exe, "\"" + model + "\"");
                // Process.Start returns null when no new process is started. The pid then stays 0,
                // and CloseEtabs leaves that instance alone.
                _etabsPid = p != null ? p.Id : 0;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Wait for the user to close the ETABS the plugin opened. After a grace
        /// period the process we opened is closed rather than left holding the copy.
        /// A program the user had open themselves is never touched: _etabsPid then stays 0
        /// and nothing happens.</summary>
        private void CloseEtabs(string model)
        {
            if (_etabsPid == 0) return;
            const int grace = 40; // 40 × 1.5 s ≈ a minute for the user to close it themselves
            Process proc = null;
            for (int i = 0; i < grace; i++)
            {
                try { proc = Process.GetProcessById(_etabsPid); }
                catch { _etabsPid = 0; return; } // already gone
                if (proc.HasExited) { _etabsPid = 0; return; }
                System.Threading.Thread.Sleep(1500);
            }
            _say("دلتا: ایتبس بسته نشد؛ همان نسخه‌ای که برنامه باز کرده بود بسته می‌شود.");
            // proc is set here, because the loop only finishes after every GetProcessById
            // succeeded. The pid is cleared even when Kill fails, so a later call does nothing.
            try { proc.Kill(); } catch { }
            _etabsPid = 0;
        }

        /// <summary>True when the model carries wall piers, which are the ones the API cannot
        /// size. Read from the bundle the plugin already exported, so no program is opened to
        /// ask. A missing file reads as "no walls".</summary>
        public static bool HasWalls(string bundle)
        {
            try
            {
                var path = Path.Combine(bundle ?? "", "tables");
                if (!Directory.Exists(path)) return false;
                foreach (var f in Directory.GetFiles(path, "*Pier*"))
                {
                    var lines = File.ReadAllLines(f);
                    int rows = 0;
                    foreach (var ln in lines)
                        if (!string.IsNullOrWhiteSpace(ln) && ++rows >= 2) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private void Raise(int i)
        {
            CurrentPhase = i;
            Phase?.Invoke(i);
        }

        // ─── client log: session details plus the run and export logs. ─────
        private string CollectLogs()
        {
            var sb = new System.Text.StringBuilder();
            var etSel = ETABS.Core.Services.CsiInstall.ResolveEtabs();
            sb.AppendLine("=== Client Session ===");
            sb.AppendLine("sessionId: " + SessionId);
            sb.AppendLine("utc: " + DateTime.UtcNow.ToString("o"));
            sb.AppendLine("appVersion: " +
                System.Reflection.Assembly.GetExecutingAssembly().GetName()
                    .Version?.ToString());
            sb.AppendLine("mode: " + Mode);
            sb.AppendLine("model: " + _currentModel);
            sb.AppendLine("work: " + _work);
            sb.AppendLine("etabsPath: " + (etSel?.Path ?? ""));
            sb.AppendLine("etabsStatus: " + (etSel?.Status ?? ""));
            sb.AppendLine("exportExe: " + (DeltaConnector.ExportExe ?? "<missing>"));
            sb.AppendLine("jobId: " + LastJobId);
            sb.AppendLine();
            // Top-level run.log (plugin side).
            AppendFileIfExists(sb, "run.log", _c.RunLogPath);
            // Every export.log under the work folder, labelled by its relative path.
            try
            {
                if (!string.IsNullOrWhiteSpace(_work) && Directory.Exists(_work))
                {
                    var files = Directory.GetFiles(_work, "export.log",
                        SearchOption.AllDirectories);
                    // Sorted so the logs appear in the same order on every send.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (var p in files)
                    {
                        // Example: with work folder C:\w, the file C:\w\verify1\export.log is
                        // labelled verify1\export.log.
                        var rel = p.StartsWith(_work, StringComparison.OrdinalIgnoreCase)
                            ? p.Substring(_work.Length).TrimStart('\\', '/')
                            : Path.GetFileName(p);
                        AppendFileIfExists(sb, rel, p);
                    }
                }
            }
            catch { }
            return sb.ToString();
        }

        private static void AppendFileIfExists(System.Text.StringBuilder sb, string label, string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                // Share.ReadWrite + Share.Delete so a file still open for writing can be read.
                string body;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true))
                    body = sr.ReadToEnd();
                sb.AppendLine("=== " + label + " ===");
                sb.AppendLine(body);
                sb.AppendLine();
            }
            catch (Exception ex)
            {
                sb.AppendLine("=== " + label + " (read error: " + ex.Message + ") ===");
            }
        }

        /// <summary>Sends the client log to the server; any exception is swallowed so it
        /// can't kill the caller.</summary>
        private Task ReportLogAsync(string stage, string error, int? exitCode)
        {
            try
            {
                var etSel = ETABS.Core.Services.CsiInstall.ResolveEtabs();
                var modelFile = string.IsNullOrWhiteSpace(_currentModel)
                    ? "" : Path.GetFileName(_currentModel);
                var logs = CollectLogs();
                return DeltaServerClient.SendClientLogAsync(
                    sessionId: SessionId,
                    stage: stage,
                    modelName: modelFile,
                    mode: Mode,
                    installId: AppPaths.InstallId,
                    deviceId: DeviceId.Value,
                    appVersion: System.Reflection.Assembly.GetExecutingAssembly()
                                    .GetName().Version?.ToString(),
                    etabsPath: etSel != null ? etSel.Path : "",
                    etabsStatus: etSel != null ? etSel.Status : "",
                    jobId: LastJobId,
                    exitCode: exitCode,
                    error: error,
                    logText: logs);
            }
            catch
            {
                // A throw while collecting or starting the log send becomes a completed task, so
                // callers awaiting it do not see that exception.
                return Task.FromResult(0);
            }
        }

        private DeltaRunResult Fail(string reason)
        {
            _say("دلتا: " + reason);
            return new DeltaRunResult { Reason = reason };
        }

        /// <summary>
        /// Unlike Fail(string), step failures are not echoed through _say. A null reason gets the
        /// generic message.
        /// </summary>
        private DeltaRunResult Fail(DeltaStepResult step)
            => new DeltaRunResult { Reason = step.Reason ?? "گامِ دلتا انجام نشد." };

        private DeltaRunResult Stopped(DeltaRunResult res)
        {
            res.Cancelled = true;
            // A reason already set is kept; RunAsync sends it with the cancelled log.
            if (res.Reason == null) res.Reason = "متوقف شد";
            return res;
        }
    }
}
