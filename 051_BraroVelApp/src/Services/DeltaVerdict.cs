using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    /// <summary>The structural verdict: failure counts from verify-report.md plus the pack verdict
    /// read from the design output.</summary>
    public class DeltaVerdict
    {
        public string ReportPath;
        public int Checked, Fails;
        public List<string> Failing = new List<string>();   // "<category>: <fails> of <checked> fail (worst <column 2>)"
        public bool? PackPass;     // pack verdict of the design output

        /// <summary>
        /// Ok depends only on the pack verdict; the report's fail counts don't change it.
        /// </summary>
        public bool Ok => PackPass == true;

        public static DeltaVerdict Read(string verifyBundle, string designOut)
        {
            var v = new DeltaVerdict();
            v.ReportPath = Path.Combine(verifyBundle ?? "", "verify-report.md");
            // With no report, PackPass is never read, so it stays null and Ok is false.
            if (!File.Exists(v.ReportPath)) return v;
            // Table rows of the shape "| <cat> | <status> | **f**/n |".
            var re = new Regex(@"^\|\s*([^|]+?)\s*\|\s*([^|]*?)\s*\|\s*\*\*(\d+)\*\*[^|]*?/\s*(\d+)\s*\|");
            foreach (string line in File.ReadAllLines(v.ReportPath))
            {
                var m = re.Match(line);
                if (!m.Success) continue;
                int f = int.Parse(m.Groups[3].Value), n = int.Parse(m.Groups[4].Value);
                v.Checked += n;
                // Every matching row counts toward Checked, but only rows with failures are
                // listed.
                if (f > 0)
                {
                    v.Fails += f;
                    v.Failing.Add($"{m.Groups[1].Value.Trim()}: {f} از {n} رد (بدترین {m.Groups[2].Value.Trim()})");
                }
            }
            v.PackPass = DeltaConnector.Passed(designOut);
            return v;
        }

        public string Describe() =>
            PackPass == true ? "حکمِ پک/دلتا: قبول."
            : PackPass == false ? "حکمِ پک/دلتا: رد."
            : "حکمِ پک/دلتا: خوانده نشد.";
    }

    /// <summary>Everything one end-to-end run produces.</summary>
    public class DeltaRunResult
    {
        public string Bundle;
        public string Design;
        public string Verify;
        public string FinalModel;
        public DeltaVerdict Verdict;
        public int Rounds;
        public string Reason;       // why the loop stopped, or why the run errored
        public bool Cancelled;

        /// <summary>
        /// Any non-null Reason, including a normal stop reason, makes the run not Ok.
        /// </summary>
        public bool Ok => !Cancelled && Reason == null && Verdict != null && Verdict.Ok;
    }
}
