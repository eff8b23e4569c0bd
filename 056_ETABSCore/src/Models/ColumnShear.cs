/*
 * Result and settings shapes for the column shear check with the Ω₀ factor. Omega0 is the only
 * setting, and the response reports beam counts, the names of modified beams and error messages,
 * with both lists starting empty.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل برش ستون‌ها با ضریب Ω₀.</summary>
    public class ColumnShearResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalBeams { get; set; }
        public int ModifiedBeams { get; set; }
        public bool Omega0Applied { get; set; }
        public bool BeamsWereModified { get; set; }
        public double DurationMinutes { get; set; }
        public List<string> ModifiedBeamNames { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public class ColumnShearSettings
    {
        public double Omega0 { get; set; }
    }
}
