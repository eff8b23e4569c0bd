/*
 * Collects the result of one column-shear run: a success flag, a message, the model and report
 * paths, the duration, beam counts, modified beam names and error messages.
 */
using System.Collections.Generic;

public class ColumnShearResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int TotalBeams { get; set; }
    public int ModifiedBeams { get; set; }
    public bool Omega0Applied { get; set; }
    public bool BeamsWereModified { get; set; }
    public string OriginalModelPath { get; set; }
    public string WorkingModelPath { get; set; }
    public string ReportFilePath { get; set; }
    public double DurationMinutes { get; set; }
    public List<string> ModifiedBeamNames { get; set; }
    public List<string> Errors { get; set; }

    /// <summary>
    /// Both lists start empty, so BeamReinforcingTable.Modify can add beam names and errors without
    /// checking for null.
    /// </summary>
    public ColumnShearResponse()
    {
        ModifiedBeamNames = new List<string>();
        Errors = new List<string>();
    }
}
