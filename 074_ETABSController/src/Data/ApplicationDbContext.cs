using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace ETABS.Controller
{
    /// <summary>
    /// EF6 context over the Jobs table. The connection string "DefaultConnection" (with its EF6
    /// provider) comes from the host program's config; without it each status update fails and the
    /// workers' UpdateJobStatus swallows that.
    /// </summary>
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext() : base("name=DefaultConnection")
        {
            Database.SetInitializer<ApplicationDbContext>(null);
        }

        public DbSet<JobEntity> Jobs { get; set; }
    }

    /// <summary>One row of the Jobs table.</summary>
    [Table("Jobs")]
    public class JobEntity
    {
        [Key]
        public string JobId { get; set; }
        public string Status { get; set; }
        /// <summary>JSON of the job's parameters.</summary>
        public string Parameters { get; set; }
        /// <summary>JSON of the outcome (or of the error).</summary>
        public string Result { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
