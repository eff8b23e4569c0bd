using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

// The 50 % model: prepares the working copy in order — the P-Δ rule,
// the wall's crack, beam releases, wall columns, stiffness and seismic
// factors, the Fix50 switches — and writes a summary to fifty.txt.
public static class Fifty
{
    public static string Build(ETABSv1.cOAPI app, ETABSv1.cSapModel sap,
        string copy, string bundle, string[] args, Action<string> say)
    {
        // Deleting and recreating fifty-work gives every run an empty folder, so files from an
        // earlier run never reach this one's steps.
        string work = Path.Combine(bundle, "fifty-work");
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);

        var ctx = new Etabs.Sdk.ControlContext
        {
            ModelPath = copy,
            OutputFolder = work,
            Logger = s => say("  50%: " + s),
            Etabs = new Handle(app, sap, copy, work),
        };

        // The form's choices, read from _pack_values.json. No file: the
        // control's own defaults stand.
        string vals = Path.Combine(bundle, "_pack_values.json");
        // Keys from the file are applied first, so the --fifty-crack argument and the environment
        // switches below override them.
        if (File.Exists(vals))
            foreach (var kv in PackValues(File.ReadAllText(vals)))
                ctx.Settings[kv.Key] = kv.Value;
        // The form's edition, as the host hands it to the control (Main skips this bundle under edition 5).
        ctx.Code2800Edition = (int)ctx.GetNumber("Code2800Edition", 4);

        // The wall's crack, chosen for THIS run by --fifty-crack:
        // "cracked", "sound", anything else means automatic.
        int ci = Array.IndexOf(args, "--fifty-crack");
        // A --fifty-crack given as the last argument, with no value after it, leaves CrackMode as
        // the file set it.
        if (ci > 0 && ci + 1 < args.Length)
            ctx.Settings["CrackMode"] = args[ci + 1] == "cracked" ? "ترک‌خورده"
                : args[ci + 1] == "sound" ? "سالم" : "خودکار";

        // Only what the form says reaches this run (all default on).
        if (Environment.GetEnvironmentVariable("DELTA_FIX50_COLUMNS") == "0")
            ctx.Settings["Fix50Columns"] = false;
        // Only the exact value "0" turns a switch off; an unset variable or any other value keeps
        // the file's setting or the default.
        if (Environment.GetEnvironmentVariable("DELTA_FIX50_DUAL") == "0")
            ctx.Settings["Fix50DualOnly"] = false;

        // Read only after every override above, so the settings reflect the command line and the
        // environment.
        var settings = ShearWall50Settings.FromForm(ctx);
        // Returns before the model is unlocked or fifty.txt is written, so a model without shear
        // walls stays untouched.
        if (ShearWalls.Areas(sap).Count == 0) return "no shear wall — not applicable";

        sap.SetModelIsLocked(false);

        // Delta's P-Δ rule, applied first.
        bool pdeltaNone = PDeltaNone.Apply(ctx, sap);

        // Measure the wall's crack ONCE, before any stiffness changes.
        bool cracked = WallCrack.Decide(ctx, sap, settings, work);

        // Under Edition 4 the wall share comes from the resolved dual-system rule.
        if (settings.Edition4)
        {
            // Under Edition 4 the share from the form is replaced by the resolved rule's share.
            settings.Rule = DualSystem4.Resolve(ctx, sap);
            settings.Wall50Percent = settings.Rule.WallShare;
        }

        // Unlocked again after the crack and dual-system steps, so the edits below are not refused
        // if either step left the model locked.
        sap.SetModelIsLocked(false);

        // Beam releases, read by SECTION (BeamReleases).
        int released = BeamReleases.ReleaseNonNoun(ctx, sap);

        // The wall columns, collected once for the steps below.
        var wallColumns = WallColumns.Find(ctx, sap, work);

        // Stiffness factors, by the crack decision and the wall columns.
        StiffnessFactors.Apply(ctx, sap, cracked, wallColumns);

        // The seismic lateral factors, reduced by the wall share.
        int fix25 = SeismicFactors.Reduce(ctx, sap, settings.Wall50Percent, work);

        // Fix50's two sub-switches: column bases, and the non-dual
        // directions zeroed.
        if (Fix50.Columns(ctx)) Fix50.PinColumnBases(ctx, sap, wallColumns);
        if (Fix50.DualOnly(ctx))
        {
            // Dual directions are read only when DualOnly is on.
            var dual = Fix50.Dual(ctx);
            Fix50.ZeroNonDual(sap, dual, s => ctx.Log(s));
        }

        // One "key,value" line per step; the share uses "R" with the invariant culture, so 0.5 is
        // written as "0.5" under any locale.
        File.WriteAllLines(Path.Combine(bundle, "fifty.txt"), new[]
        {
            "cracked," + cracked,
            "crackMode," + settings.CrackModeText,
            "share," + settings.Wall50Percent.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            "released," + released,
            "wallColumns," + wallColumns.Count,

            "reducedSeismic," + fix25,
            "pdeltaNone," + pdeltaNone,
        "fix50,columns=" + (Fix50.Columns(ctx) ? 1 : 0) + ";dual=" + (Fix50.DualOnly(ctx) ? 1 : 0) });

        // Unlike fifty.txt, the share here is formatted with the current culture.
        return (cracked ? "cracked" : "sound") + ", share " + settings.Wall50Percent + ", released " + released + ", wall columns " + wallColumns.Count
            + ", seismic loads reduced " + fix25 + ", P-Δ none " + pdeltaNone;
    }

    // A tolerant scanner for the flat "key": value pairs of the JSON file.
    static Dictionary<string, object> PackValues(string json)
    {
        // Keys are matched case-insensitively, and a repeated key keeps its last value.
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Only string, number, true and false values match; a key before an object, array or null
        // is skipped, while keys nested inside objects are picked up as flat pairs.
        var rx = new System.Text.RegularExpressions.Regex(
            "\"([^\"]+)\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|[-0-9.eE+]+|true|false)");
        foreach (System.Text.RegularExpressions.Match m in rx.Matches(json))
        {
            string raw = m.Groups[2].Value;
            // Group 2 still holds the quotes; group 3 is the text inside them.
            if (raw.StartsWith("\""))
                d[m.Groups[1].Value] = System.Text.RegularExpressions.Regex.Unescape(m.Groups[3].Value);
            else if (raw == "true" || raw == "false")
                d[m.Groups[1].Value] = (raw == "true");
            else
            {
                // The number pattern also accepts text such as "1e" or "+-"; if TryParse fails,
                // the key is left out.
                double dbl;
                if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out dbl))
                    d[m.Groups[1].Value] = dbl;
            }
        }
        return d;
    }

    // The control's handle — the live ETABS session over COM.
    internal class Handle : Etabs.Sdk.IEtabs
    {
        readonly ETABSv1.cOAPI _app;
        readonly ETABSv1.cSapModel _sap;
        readonly string _path;
        readonly string _work;
        public Handle(ETABSv1.cOAPI app, ETABSv1.cSapModel sap, string path, string work)
        { _app = app; _sap = sap; _path = path; _work = work; }

        public string ModelPath { get { return _path; } }
        public object SapModel { get { return _sap; } }
        public object Application { get { return _app; } }

        public Etabs.Sdk.Table GetTable(string name)
        {
            string[] fo = null, fr = null;
            int tt = 0, rc = 0;
            string[] fi = null;
            // A non-zero return or a missing field list throws instead of returning an empty
            // table.
            if (_sap.DatabaseTables.GetTableForDisplayArray(name, ref fi, "", ref tt, ref fo, ref rc, ref fr) != 0 || fo == null)
                throw new InvalidOperationException("no table " + name);
            var t = new Etabs.Sdk.Table(name, fo);
            int cols = fo.Length;
            // The values come as one flat row-major array: with 3 fields and 2 rows, row 1 is
            // fr[3..5].
            for (int r = 0; r < rc; r++)
                t.Rows.Add(fr.Skip(r * cols).Take(cols).ToArray());
            return t;
        }

        public IList<string> GetTableNames()
        {
            int n = 0; string[] db = null, ot = null; int[] ii = null;
            _sap.DatabaseTables.GetAvailableTables(ref n, ref db, ref ot, ref ii);
            // A null list becomes an empty one, so callers can always iterate.
            return db == null ? (IList<string>)new List<string>() : db.ToList();
        }
        public IList<string> GetStories()
        {
            int n = 0; string[] names = null;
            _sap.Story.GetNameList(ref n, ref names);
            return names == null ? (IList<string>)new List<string>() : names.ToList();
        }
        public IList<string> GetLoadCases()
        {
            int n = 0; string[] names = null;
            _sap.LoadCases.GetNameList(ref n, ref names);
            return names == null ? (IList<string>)new List<string>() : names.ToList();
        }
        public IList<string> GetLoadCombos()
        {
            int n = 0; string[] names = null;
            _sap.RespCombo.GetNameList(ref n, ref names);
            return names == null ? (IList<string>)new List<string>() : names.ToList();
        }
        public void RunAnalysis() { _sap.Analyze.RunAnalysis(); }
        /// <summary>
        /// Saves to the copy's path, the same one the context was given.
        /// </summary>
        public void Save() { _sap.File.Save(_path); }
    }
}
