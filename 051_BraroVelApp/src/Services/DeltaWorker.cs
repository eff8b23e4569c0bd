/*
 * Holds the status of a background Delta job and a persisted list of jobs whose results are still
 * uncollected. DeltaPendingStore keeps that list as indented JSON at Data\delta\pending.json. Each
 * Add or Remove reloads the whole file, edits the list and rewrites it, so there is no in-memory
 * copy to keep in sync. Read errors give an empty list, and write errors are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ETABS.Core.Services;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    /// <summary>وضعیتِ کارِ پس‌زمینهٔ دلتا.</summary>
    public class DeltaJobStatus
    {
        /// <summary>شناسه.</summary>
        public string Id;
        /// <summary>queued/running/done/failed/cancelled.</summary>
        public string Status;
        public int Progress;
        public string Message;
        public string Kind;
        /// <summary>نام مدل سفارش‌دهنده.</summary>
        public string ModelName;
        /// <summary>جایگاه در صف (0=همین حالا).</summary>
        public int QueuePos;
        /// <summary>نتیجه به کامپیوتر تحویل شد.</summary>
        public bool Delivered;
        /// <summary>درصدِ صرفه‌جویی.</summary>
        public double SavedPct;

        public bool? Pass;
        public int Fails;
        public string Error;
        public double Seconds;
        public List<DeltaStepTelemetry> Steps;

        /// <summary>
        /// Only the three terminal states count as finished; "queued", "running" or any other
        /// string do not.
        /// </summary>
        public bool Finished { get { return Status == "done" || Status == "failed" || Status == "cancelled"; } }
    }

    /// <summary>کارِ دلتایی که نتیجه‌اش هنوز گرفته نشده است.</summary>
    public class DeltaPendingJob
    {
        public string JobId;
        public string ModelPath;
        public string WorkDir;
        public string Kind;
        public string CreatedUtc;
    }

        public static class DeltaPendingStore
        {
            private static string StorePath
            {
                // The path is rebuilt from AppPaths.Data on every access.
                get { return Path.Combine(AppPaths.Data, "delta", "pending.json"); }
            }

            public static List<DeltaPendingJob> Load()
            {
                try
                {
                    // A missing file, unreadable JSON or a null deserialisation result each give
                    // an empty list.
                    if (!File.Exists(StorePath)) return new List<DeltaPendingJob>();
                    return JsonConvert.DeserializeObject<List<DeltaPendingJob>>(
                        File.ReadAllText(StorePath, Encoding.UTF8)) ?? new List<DeltaPendingJob>();
                }
                catch { return new List<DeltaPendingJob>(); }
            }

            public static void Add(DeltaPendingJob item)
            {
                // Items without a JobId are ignored, so every stored entry has an id.
                if (item == null || string.IsNullOrWhiteSpace(item.JobId)) return;
                List<DeltaPendingJob> list = Load();
                // Ids are compared case-insensitively. An existing entry with the same id is
                // replaced, and the new item goes to the front, keeping the list newest first.
                list.RemoveAll(x => string.Equals(x.JobId, item.JobId, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, item);
                Save(list);
            }

            public static void Remove(string jobId)
            {
                if (string.IsNullOrWhiteSpace(jobId)) return;
                List<DeltaPendingJob> list = Load();
                // The file is rewritten only when at least one entry was actually removed.
                if (list.RemoveAll(x => string.Equals(x.JobId, jobId, StringComparison.OrdinalIgnoreCase)) > 0)
                    Save(list);
            }

            private static void Save(List<DeltaPendingJob> list)
            {
                try
                {
                    // The delta folder is created before writing. The JSON is saved as UTF-8
                    // without a BOM, and any exception is swallowed.
                    Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                    File.WriteAllText(StorePath, JsonConvert.SerializeObject(list, Formatting.Indented),
                        new UTF8Encoding(false));
                }
                catch { }
            }
}
}
