using System;
using System.IO;
using System.Linq;
using ETABS.Controller;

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
    }
}
