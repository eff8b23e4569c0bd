using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ETABS.Controller;

// workers keep static state (PMMRatioWorker, the ETABS stand-in): one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Controller.Tests
{
    /// <summary>
    /// The job host's part: the Jobs table (Effort's in-process database, App.config) gets a row with the
    /// job's Parameters before the worker's static entry runs, and the row is read back after it.
    /// </summary>
    static class JobHost
    {
        static JobHost()
        {
            Environment.SetEnvironmentVariable("ETABS_EXE", typeof(ETABSv1.cOAPI).Assembly.Location);
            using (var db = new ApplicationDbContext()) db.Database.CreateIfNotExists();
        }

        public static string Insert(string parametersJson)
        {
            string jobId = Guid.NewGuid().ToString("N");
            using (var db = new ApplicationDbContext())
            {
                db.Jobs.Add(new JobEntity { JobId = jobId, Status = "Pending", Parameters = parametersJson });
                db.SaveChanges();
            }
            return jobId;
        }

        public static JobEntity Row(string jobId)
        {
            using (var db = new ApplicationDbContext()) return db.Jobs.AsNoTracking().Single(j => j.JobId == jobId);
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "c074_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>data/074/name copied under the same name into dir (a new folder when none is given).</summary>
        public static string CopyModel(string name, string dir = null)
        {
            string model = Path.Combine(dir ?? NewDir(), name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "074", name), model);
            return model;
        }

        /// <summary>Text of word/document.xml of a docx.</summary>
        public static string DocumentXml(Stream docx)
        {
            using (var zip = new ZipArchive(docx))
            using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                return reader.ReadToEnd();
        }

        /// <summary>Text of the one zip entry named prefix…suffix; for a docx, the text of its word/document.xml.</summary>
        public static string ZipEntry(string zipPath, string prefix, string suffix)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = zip.Entries.Single(e => e.Name.StartsWith(prefix) && e.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
                var buffer = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(buffer);
                buffer.Position = 0;
                if (suffix == ".docx") return DocumentXml(buffer);
                using (var reader = new StreamReader(buffer)) return reader.ReadToEnd();
            }
        }
    }
}
