/*
 * Drives the built plug-in host as a separate mono process for tests. Start writes a job.json
 * naming the script folder, model, output and result paths, then launches the host on it and
 * collects stdout and stderr into a log. It parses result.json if the host wrote one. Model and
 * the path helpers give each run fresh copies and locations under the solution's out/host build,
 * and each run gets its own temp folder so runs never share output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Mono crashes (SIGSEGV) when several test threads start host processes at once: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Host.Tests
{
    /// <summary>Runs the built plug-in host on a job.json, as the desktop program does.</summary>
    public static class HostRun
    {
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static string HostDir { get { return Path.Combine(Root, "out", "host"); } }
        /// <summary>
        /// A plug-in's folder is named by its id under the host's Plugins folder.
        /// </summary>
        public static string Plugin(string id) { return Path.Combine(HostDir, "Plugins", id); }
        /// <summary>
        /// Test data lies beside the test binaries, under data.
        /// </summary>
        public static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }

        public class Run
        {
            public JObject Result;
            public string Log;
            public string Output;
            public int ExitCode;
        }

        /// <summary>Writes job.json in a new run folder and starts ETABS.PluginHost.exe on it; onPause gets each ⏸PAUSE line as it arrives.</summary>
        public static Run Start(string scriptFolder, string model, object settings = null, object inputs = null, string hostExe = "ETABS.PluginHost.exe",
            Action<string> onPause = null)
        {
            string work = Path.Combine(Path.GetTempPath(), "hosttests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The anonymous object is serialised as it stands, so its member names become the
            // job.json keys. A null model becomes an empty path, and null settings or inputs
            // become empty objects.
            var job = new
            {
                scriptFolder,
                modelPath = model ?? "",
                outputFolder = Path.Combine(work, "output"),
                resultPath = Path.Combine(work, "result.json"),
                settings = settings ?? new Dictionary<string, object>(),
                inputs = inputs ?? new Dictionary<string, object>(),
                host = "etabs",
                hostExtension = ".edb",
            };
            string jobPath = Path.Combine(work, "job.json");
            File.WriteAllText(jobPath, JsonConvert.SerializeObject(job), Encoding.UTF8);

            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(HostDir, hostExe) + "\" \"" + jobPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = HostDir,
            };
            // Points the host at the ETABSv1.dll in the host folder through ETABS_EXE.
            psi.EnvironmentVariables["ETABS_EXE"] = Path.Combine(HostDir, "ETABSv1.dll");
            using (var p = Process.Start(psi))
            {
                // Stderr is drained in the background while stdout is read line by line, so a full
                // stderr pipe cannot stall the child while this loop waits on stdout.
                var err = p.StandardError.ReadToEndAsync();
                var log = new StringBuilder();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    if (onPause != null && line.StartsWith("⏸PAUSE ", StringComparison.Ordinal)) onPause(line);
                }
                p.WaitForExit();
                // The log is stdout followed by all of stderr. Result stays null when no
                // result.json was written, and tests then report run.Log.
                var run = new Run { Log = log.ToString() + err.Result, Output = job.outputFolder, ExitCode = p.ExitCode };
                if (File.Exists(job.resultPath)) run.Result = JObject.Parse(File.ReadAllText(job.resultPath, Encoding.UTF8));
                return run;
            }
        }

        /// <summary>Copies a carried model into a fresh folder, so a run never touches the test data.</summary>
        public static string Model(string dataName)
        {
            string dir = Path.Combine(Path.GetTempPath(), "hosttests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, Path.GetFileName(dataName));
            File.Copy(Data(dataName), copy);
            return copy;
        }
    }
}
