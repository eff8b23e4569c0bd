/*
 * Appends one JSON object per finished control run to a ledger file under the data folder. Success
 * entries carry the model path, output folder, seconds and price, while failure entries carry only
 * ids and seconds. Each entry is stamped with the UTC time of the append.
 */
using System;
using System.IO;
using System.Text;
using ETABS.Core.Services;
using Newtonsoft.Json;

namespace ETABS.Desktop.Services
{
    /// <summary>Every finished run, recorded in the run ledger (runs.jsonl under the data folder) for the account.</summary>
    public static class PostControlHooks
    {
        /// <summary>
        /// The lock keeps two appends from this process from interleaving inside one line.
        /// </summary>
        static readonly object _gate = new object();

        public static string LedgerPath { get { return Path.Combine(AppBrand.DataRoot, "runs.jsonl"); } }

        public static void OnControlSucceeded(string controlId, string runId, string modelPath, string outputFolder, int seconds, double price)
        {
            // The anonymous type's member names become the JSON property names, so renaming a
            // parameter renames a ledger field.
            Append(new { controlId, runId, ok = true, modelPath, outputFolder, seconds, price, at = DateTime.UtcNow });
        }

        public static void OnControlFailed(string controlId, string runId, int seconds)
        {
            Append(new { controlId, runId, ok = false, seconds, at = DateTime.UtcNow });
        }

        static void Append(object entry)
        {
            lock (_gate)
            {
                Directory.CreateDirectory(AppBrand.DataRoot);
                // Each entry ends in a newline so the file stays one object per line. No exception
                // is caught here, so an I/O failure reaches the caller.
                File.AppendAllText(LedgerPath, JsonConvert.SerializeObject(entry) + "\n", Encoding.UTF8);
            }
        }
    }
}
