/*
 * Gets an application object either by attaching to a running process by id or by starting the
 * program and finding the new process id. The nested Counter, shared by the caller, accumulates
 * the number and duration of analysis runs alongside total elapsed time for a closing summary.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Etabs.PluginHost
{
    /// <summary>
    /// حالتِ سریع: اتصال به ایتبسِ آماده (pid) یا اجرای ایتبس، و شمارشِ تحلیل‌ها و زمانشان برای گزارشِ پایانی.
    /// </summary>
    static class FastEtabs
    {
        public class Counter
        {
            /// <summary>
            /// Starts timing when the counter is created, so total time covers everything from
            /// construction onward.
            /// </summary>
            readonly Stopwatch _clock = Stopwatch.StartNew();
            public int Analyses;
            public TimeSpan AnalysisTime;

            public string Describe()
            {
                // Seconds are rounded to whole numbers in the current culture.
                return "حالتِ سریع: " + Analyses + " تحلیل در " + AnalysisTime.TotalSeconds.ToString("0") +
                       " ثانیه؛ کلِ کار " + _clock.Elapsed.TotalSeconds.ToString("0") + " ثانیه.";
            }
        }

        public static object WrapModel(ETABSv1.cSapModel sap, Counter counter, Action<string> log) { return sap; }

        public static object WrapApp(ETABSv1.cOAPI app, ETABSv1.cSapModel sap) { return app; }

        public static ETABSv1.cOAPI Attach(int pid, Action<string> log)
        {
            // On any failure the message is logged and null is returned; callers must test for
            // null.
            try { return new ETABSv1.Helper().GetObjectProcess("CSI.ETABS.API.ETABSObject", pid); }
            catch (Exception ex) { log("اتصال به ایتبسِ آماده نشد: " + ex.Message); return null; }
        }

        public static ETABSv1.cOAPI Launch(string exe, bool visible, Action<string> log)
        {
            int pid;
            return Launch(exe, visible, log, out pid);
        }

        /// <summary>ایتبس را اجرا می‌کند؛ pid فرایندِ تازه‌ای است که پس از اجرا پیدا شد (صفر اگر نشد).</summary>
        public static ETABSv1.cOAPI Launch(string exe, bool visible, Action<string> log, out int pid)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(exe);
            // Process ids with this executable name are recorded before starting, so the one that
            // appears afterwards can be taken as the new instance.
            var before = Process.GetProcessesByName(name).Select(p => p.Id).ToList();
            ETABSv1.cOAPI app = new ETABSv1.Helper().CreateObject(exe);
            app.ApplicationStart();
            // Errors from showing or hiding the window are ignored; the launch still succeeds.
            if (visible) { try { app.Unhide(); } catch { } } else { try { app.Hide(); } catch { } }
            // FirstOrDefault on ints gives 0 when no new process is found, and the first new id
            // wins if several appear.
            pid = Process.GetProcessesByName(name).Select(p => p.Id).Where(id => !before.Contains(id)).FirstOrDefault();
            return app;
        }

        public static int RunAnalysis(ETABSv1.cSapModel sap, Counter counter, Action<string> log)
        {
            var watch = Stopwatch.StartNew();
            // The run is counted and timed whatever its return code; the code is passed back
            // unchanged to the caller.
            int ret = sap.Analyze.RunAnalysis();
            counter.Analyses++;
            counter.AnalysisTime += watch.Elapsed;
            return ret;
        }
    }
}
