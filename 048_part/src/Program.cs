/*
 * Opens a copy of an ETABS model through the ETABS API and can apply edits to it: section and
 * modifier changes from a CSV, seismic factors, nulling beams that lie inside walls, and the
 * nested 50 % and 25 % variants. It then solves the model and writes database-table CSVs, joint
 * and frame results, springs, offsets, periods and a manifest.json into a bundle folder. Main
 * calls Run for the main bundle and, when that model has wall areas, may call Run again on
 * sub-bundles whose arguments innerArgs derives from the main ones. The static _log writer and the
 * _wallAreas count are shared, and each Run resets both, so Main saves the count before nested
 * runs and restores it afterwards. Inside Run the order is fixed: copy, start ETABS, open, audit
 * and edit, export model tables, set the stiffness case, save, analyze, export results and design
 * tables, write the manifest, and finally exit and kill ETABS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using ETABSv1;

// Headless ETABS export: opens a copy of the model, applies optional changes, solves it and
// writes database tables, load-case results and a manifest to the bundle folder.
public static class DeltaExport
{
    /// <summary>
    /// Every number parsed from arguments, the changes CSV or the seismic file, and every number
    /// written out, goes through this invariant culture, so decimals must use '.' whatever the
    /// machine locale is.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    // Fallback default; one of the candidates ResolveEtabsExe checks.
    const string DefaultExe = @"C:\Program Files\Computers and Structures\ETABS 21\ETABS.exe";
    /// <summary>
    /// Log writer of the Run currently executing. Say writes to it only when it is non-null, and
    /// each Run replaces it with a new writer in its own bundle and closes it in its finally block.
    /// </summary>
    static StreamWriter _log;
    /// <summary>
    /// Number of wall-oriented area objects found by the most recent Run's audit. Main reads it
    /// after the main Run to decide whether any nested bundle is built at all.
    /// </summary>
    static int _wallAreas;
    /// <summary>
    /// Round-trip ("R") invariant formatting, so the CSV text parses back to exactly the same
    /// double, for example 0.1 is written as "0.1" and not with extra digits or a comma.
    /// </summary>
    static string F(double v) { return v.ToString("R", CI); }

    // Finds ETABS.exe in this order: explicit "--etabs <exe>" → env BRAROVEL_ETABS_EXE /
    // ETABS_EXE → the default path → the standard Program Files layouts across all fixed drives
    // for ETABS 21..20.
    // Returns null (and the candidate list for diagnostics) when nothing is found.
    static string ResolveEtabsExe(string[] args, out string fileVersion, out List<string> tried)
    {
        fileVersion = "";
        var cand = new List<string>();
        tried = cand;
        // Trims whitespace and surrounding quotes, drops blank values and keeps only the first
        // occurrence of a path (compared case-insensitively). A path supplied both by an
        // environment variable and by the default therefore keeps its earlier, higher priority.
        System.Action<string> add = p =>
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            string clean = p.Trim().Trim('"');
            if (!cand.Any(x => string.Equals(x, clean, StringComparison.OrdinalIgnoreCase))) cand.Add(clean);
        };
        int ei = Array.IndexOf(args, "--etabs");
        // The value after --etabs. The index must be above 0 because position 0 is the model path,
        // and a following element must exist.
        if (ei > 0 && ei + 1 < args.Length) add(args[ei + 1]);
        add(Environment.GetEnvironmentVariable("BRAROVEL_ETABS_EXE"));
        add(Environment.GetEnvironmentVariable("ETABS_EXE"));
        add(DefaultExe);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] versions = { "ETABS 21", "ETABS 20" };
        // All ETABS 21 candidates, on every drive, are added before any ETABS 20 candidate, so a
        // newer install anywhere wins over an older one.
        foreach (var v in versions)
        {
            if (!string.IsNullOrWhiteSpace(pf)) add(Path.Combine(pf, "Computers and Structures", v, "ETABS.exe"));
            if (!string.IsNullOrWhiteSpace(pf86)) add(Path.Combine(pf86, "Computers and Structures", v, "ETABS.exe"));
            // Errors while enumerating drives are swallowed, so the candidates added before the
            // failure still get checked.
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    // Only ready fixed drives are probed; removable, network and not-ready drives
                    // are skipped.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string root = d.RootDirectory.FullName;
                    add(Path.Combine(root, "Program Files", "Computers and Structures", v, "ETABS.exe"));
                    add(Path.Combine(root, "Program Files (x86)", "Computers and Structures", v, "ETABS.exe"));
                    add(Path.Combine(root, "Computers and Structures", v, "ETABS.exe"));
                    add(Path.Combine(root, "CSI", v, "ETABS.exe"));
                    add(Path.Combine(root, v, "ETABS.exe"));
                }
            }
            catch { }
        }
        // Candidates are tested in insertion order and the first existing file wins. tried is the
        // same list as cand, so on failure the caller logs every path that was built.
        foreach (var p in tried)
        {
            try
            {
                if (File.Exists(p))
                {
                    // A failed version read leaves fileVersion empty; Run then logs no version and
                    // writes the default "21" into the manifest.
                    try { fileVersion = FileVersionInfo.GetVersionInfo(p).FileVersion ?? ""; } catch { }
                    return p;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Prefixes a local time stamp and writes the line to the console and to the current log. Each
    /// line is flushed at once so the log stays complete if the process ends abruptly during an
    /// ETABS call.
    /// </summary>
    static void Say(string s)
    {
        string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + s;
        Console.WriteLine(line);
        if (_log != null) { _log.WriteLine(line); _log.Flush(); }
    }

    /// <summary>
    /// Runs the main thread in a single-threaded apartment for the COM-based ETABS API calls made
    /// from it.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Setting the encoding can throw when no console is attached; it is ignored. UTF-8 lets
        // the arrows and Persian text in messages print.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        // Exit code of the main bundle: 0 on success, 1 on any failure, 2 on a usage error.
        int rc = Run(args);
        // Usage error: no nested runs are attempted.
        if (args.Length < 2) return rc;
        // Saved because each nested Run resets _wallAreas to the count of its own model.
        int base50 = _wallAreas;
        // 50 % wall control, only when the model has shear walls: solve a second bundle in the
        // "fifty" subfolder; a dual system also gets a frame-only bundle for the 25 % check.
        // Skipped for nested runs (--fifty / --wall25).
        bool nested = args.Any(a => a == "--fifty" || a == "--wall25" || a == "--wall25-pack");
        // Builds nested-run arguments. For example, args
        // {"m.EDB","out","--design","--changes","c.csv"} with flag "--fifty" give {"m.EDB",
        // fullpath(out)\fifty, "--fifty", "--changes", "c.csv"}. --design, --no-wall25 and
        // --no-fifty are dropped, and the flag is inserted at index 2 so the other options still
        // sit at indexes above 0.
        System.Func<string, string[]> innerArgs = flag =>
        {
            var a = new List<string> { args[0], Path.Combine(Path.GetFullPath(args[1]), flag.TrimStart('-')), flag };
            for (int i = 2; i < args.Length; i++)
                if (args[i] != "--design" && args[i] != "--no-wall25" && args[i] != "--no-fifty") a.Add(args[i]);
            return a.ToArray();
        };
        // The form values file is looked for next to the source model, not in the bundle.
        string packPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "_pack_values.json");
        // A missing file gives empty text, on which every regex below finds nothing.
        string packT = File.Exists(packPath) ? File.ReadAllText(packPath) : "";
        // True when any LateralSystem, LateralSystemX or LateralSystemY string value contains both
        // of the matched terms.
        bool dualFromFile = Regex.Matches(packT, "\"LateralSystem[XY]?\"\\s*:\\s*\"([^\"]*)\"")
            .Cast<Match>().Any(m => m.Groups[1].Value.Contains("دوگانه") && m.Groups[1].Value.Contains("دیوار"));
        // Without a values file the model is treated as dual, so a missing file never suppresses
        // the 50 % bundle on this ground.
        if (!File.Exists(packPath)) dualFromFile = true;
        bool steel40 = false;
        {
            // Reads Code2800Edition, quoted or not. Only the digits "5" set steel40, so "5" and 5
            // both match but "50" does not.
            Match ecM = Regex.Match(packT, "\"Code2800Edition\"\\s*:\\s*\"?([0-9]+)");
            if (ecM.Success && ecM.Groups[1].Value == "5") steel40 = true;
        }
        // The branches are checked in order: edition 5 first, then the dual test, then the 50 %
        // run itself. All three need a successful main run, walls, no nesting and no --no-fifty.
        if (rc == 0 && base50 > 0 && args.Length >= 2 && !nested && !args.Contains("--no-fifty") && steel40)
            Console.WriteLine("2800 ed. 5: 50 % wall control does not apply (no 50 % bundle)");
        else if (rc == 0 && base50 > 0 && args.Length >= 2 && !nested && !args.Contains("--no-fifty") && !dualFromFile && Environment.GetEnvironmentVariable("DELTA_FIX50_DUAL") != "0")
            Console.WriteLine("shear walls, but no dual direction in the form: the 50 % wall control does not apply (no 50 % bundle)");
        else if (rc == 0 && base50 > 0 && args.Length >= 2 && !nested && !args.Contains("--no-fifty"))
        {
            string[] fifty = innerArgs("--fifty");
            Console.WriteLine("shear walls: the 50 % wall bundle → " + fifty[1]);
            // The nested Run opens its own export.log in the subfolder; the main log was already
            // closed in the main Run's finally block.
            int frc = Run(fifty);
            if (frc != 0)
            {
                Console.WriteLine("⚠ 50 % wall bundle failed (code " + frc + ") — continuing with main bundle.");
                // A failed sub-bundle is deleted so that only complete bundles remain; deletion
                // errors are ignored.
                try { if (Directory.Exists(fifty[1])) Directory.Delete(fifty[1], true); } catch { }
            }
        }
        // The nested run overwrote the wall count; restore the main model's.
        _wallAreas = base50;
        // Independent of the 50 % branch: it runs even when edition 5 or the form's dual check
        // suppressed the 50 % bundle, and it has its own dual test.
        if (rc == 0 && base50 > 0 && args.Length >= 2 && !nested && !args.Contains("--no-wall25"))
        {
            string pack = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "_pack_values.json");
            // Stricter than the test above: the key needs an X or Y suffix, only the first term is
            // required, and a missing file means not dual.
            bool dual = Regex.Matches(File.Exists(pack) ? File.ReadAllText(pack) : "", "\"LateralSystem[XY]\"\\s*:\\s*\"([^\"]*)\"")
                .Cast<Match>().Any(m => m.Groups[1].Value.Contains("دوگانه"));
            if (dual)
            {
                string[] w25 = innerArgs("--wall25");
                Console.WriteLine("dual system with shear walls: the frame-only bundle for the 25 % check → " + w25[1]);
                int w25rc = Run(w25);
                if (w25rc != 0)
                {
                    Console.WriteLine("⚠ 25 % frame-only bundle failed (code " + w25rc + ") — continuing with main bundle.");
                    try { if (Directory.Exists(w25[1])) Directory.Delete(w25[1], true); } catch { }
                }
            }
        }
        // Only the main bundle decides the exit code; nested failures are reported but do not
        // change it.
        return rc;
    }

    static int Run(string[] args)
    {
        // Fewer than two arguments: print usage and return 2 before any log or folder exists.
        if (args.Length < 2) { Console.WriteLine("deltaexport <model.EDB> <bundle dir> [--changes <changes.csv>] [--etabs <ETABS.exe>]"); return 2; }
        string src = Path.GetFullPath(args[0]);
        string bundle = Path.GetFullPath(args[1]);
        int ci = Array.IndexOf(args, "--changes");
        // --changes follows the same rule as --etabs: its index must be above 0 and a value must
        // follow.
        string changes = ci > 0 && ci + 1 < args.Length ? Path.GetFullPath(args[ci + 1]) : null;
        // The bundle folder must exist before the log file is created inside it.
        Directory.CreateDirectory(bundle);
        // The log is overwritten on each run and written as UTF-8 without a BOM.
        _log = new StreamWriter(Path.Combine(bundle, "export.log"), false, new UTF8Encoding(false));
        // Declared outside the try block so that finally can shut down the ETABS instance started
        // here.
        cOAPI api = null;
        int pid = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            Say("=== deltaexport start ===");
            Say("utc=" + DateTime.UtcNow.ToString("o") + " os=" + Environment.OSVersion + " x64=" + Environment.Is64BitProcess + " clr=" + Environment.Version);
            Say("args=" + string.Join(" ", args));
            Say("model=" + src + " exists=" + File.Exists(src) + (File.Exists(src) ? " size=" + (new FileInfo(src).Length / 1048576.0).ToString("0.00", CI) + "MB" : ""));
            Say("bundle=" + bundle);
            // Returns 1 after logging; finally still runs, and since no ETABS instance exists yet
            // it only closes the log.
            if (!File.Exists(src)) { Say("ERROR: model file does not exist: " + src); return 1; }

            // ETABS executable: explicit --etabs argument → env vars → standard Program Files
            // paths across all fixed drives for ETABS 21..20.
            List<string> tried;
            string fileVersion;
            string etabsExe = ResolveEtabsExe(args, out fileVersion, out tried);
            Say("etabsExe=" + (etabsExe ?? "<NOT FOUND>") + (string.IsNullOrEmpty(fileVersion) ? "" : " ver=" + fileVersion));
            if (string.IsNullOrEmpty(etabsExe))
            {
                Say("ERROR: ETABS.exe not found. Checked paths:");
                foreach (var tp in tried) Say("  - " + tp);
                return 1;
            }

            string modelDir = Path.Combine(bundle, "model");
            string tablesDir = Path.Combine(bundle, "tables");
            string etabsDir = Path.Combine(bundle, "etabs");
            string resultsDir = Path.Combine(bundle, "results");
            // The four output folders are wiped and recreated so results from an earlier run into
            // the same bundle never mix with new ones. Files in the bundle root and nested
            // sub-bundle folders are not touched here.
            foreach (var d in new[] { modelDir, tablesDir, etabsDir, resultsDir })
            {
                if (Directory.Exists(d)) Directory.Delete(d, true);
                Directory.CreateDirectory(d);
            }
            // Work on a copy in the bundle: OpenFile locks the file it opens.
            string workEdb = Path.Combine(modelDir, "model.EDB");
            // Copy without overwrite is fine because modelDir was just emptied.
            File.Copy(src, workEdb);
            string etSrc = Path.ChangeExtension(src, ".$et");
            bool etIn = File.Exists(etSrc);
            // The companion .$et file, when present, is copied next to the working copy with the
            // same base name.
            if (etIn) File.Copy(etSrc, Path.ChangeExtension(workEdb, ".$et"));
            string packSrc = Path.Combine(Path.GetDirectoryName(src), "_pack_values.json");
            bool packIn = File.Exists(packSrc);
            // Copies the form values into the bundle root, replacing any older copy.
            if (packIn) File.Copy(packSrc, Path.Combine(bundle, "_pack_values.json"), true);
            Say("copied model to " + workEdb + " (.$et=" + etIn + ", _pack_values=" + packIn + ")");

            var swAttach = Stopwatch.StartNew();
            // Snapshot of the running ETABS process ids, used afterwards to identify the instance
            // this run starts.
            var before = new HashSet<int>(Process.GetProcessesByName("ETABS").Select(p => p.Id));
            Say("existing ETABS processes: " + (before.Count == 0 ? "none" : string.Join(",", before)));
            cHelper helper = new Helper();
            Say("calling CreateObject(" + etabsExe + ")...");
            api = helper.CreateObject(etabsExe);   // create, then ApplicationStart
            if (api == null) { Say("ERROR: CreateObject returned null for " + etabsExe); return 1; }
            Say("calling ApplicationStart()...");
            int astart = api.ApplicationStart();
            Say("ApplicationStart ret=" + astart + " (" + swAttach.Elapsed.TotalSeconds.ToString("0.0", CI) + " s)");
            // --show makes the window visible; otherwise ETABS runs hidden.
            if (args.Contains("--show")) { try { api.Unhide(); } catch { } } else { api.Hide(); }
            // First ETABS process that did not exist before the start, or 0 when none is found, in
            // which case finally kills nothing.
            pid = Process.GetProcessesByName("ETABS").Select(p => p.Id).Except(before).FirstOrDefault();
            cSapModel sap = api.SapModel;

            swAttach.Restart();
            // Opens the bundle copy, so the later Save and the analysis never touch the source
            // model.
            int ret = sap.File.OpenFile(workEdb);
            Say("ETABS pid " + pid + ", open ret " + ret + " (" + swAttach.Elapsed.TotalSeconds.ToString("0.0", CI) + " s)");
            if (ret != 0) { Say("ERROR: sap.File.OpenFile failed with ret=" + ret); return 1; }

            string du;
            bool isSteel;
            // Model audit for the 50 % pass: how many shell areas are walls.
            {
                // Reset first so that a count left by an earlier Run cannot leak into this model's
                // audit.
                int na = 0; string[] anames = null;
                _wallAreas = 0;
                if (sap.AreaObj.GetNameList(ref na, ref anames) == 0 && anames != null)
                    foreach (string an in anames)
                    {
                        eAreaDesignOrientation o = eAreaDesignOrientation.Null;
                        if (sap.AreaObj.GetDesignOrientation(an, ref o) == 0 && o == eAreaDesignOrientation.Wall) _wallAreas++;
                    }
                Say("areas=" + na + ", wallAreas=" + _wallAreas);
                // The database units are recorded before the present units are switched; they go
                // into the manifest.
                du = sap.GetDatabaseUnits().ToString();
                Say("databaseUnits=" + du);
                // All following edits, coordinates and exports assume kN, m and °C.
                sap.SetPresentUnits(eUnits.kN_m_C);

                // Steel or concrete structure, as detected by SteelSupport.
                string steelInfo;
                // SteelSupport.DetectSteel decides steel or concrete from the model and the
                // arguments. The result picks the design routine and the table filters used below.
                isSteel = EtabsDelta.Export.SteelSupport.DetectSteel(sap, args, out steelInfo);
                Say("structureType=" + (isSteel ? "steel" : "concrete") + " (" + steelInfo + ")");

                if (changes != null)
                {
                    // Each editing step unlocks the model first and resets the present units
                    // afterwards, so every later step again works in kN/m/°C.
                    sap.SetModelIsLocked(false);
                    Say("changes applied: " + ApplyChanges(sap, changes));
                    sap.SetPresentUnits(eUnits.kN_m_C);
                }

                // Seismic factor (user coefficient mode): every user-coefficient table row × λ
                // and every spectrum load × λ.
                {
                    // The factor is parsed with the invariant culture; a malformed number throws,
                    // which Run's catch turns into return 1.
                    int ei = Array.IndexOf(args, "--seismic-factor");
                    if (ei > 0 && ei + 1 < args.Length)
                    {
                        sap.SetModelIsLocked(false);
                        Say("seismic factor: " + SeismicFactor(sap, double.Parse(args[ei + 1], CI)));
                        sap.SetPresentUnits(eUnits.kN_m_C);
                    }
                    // Full seismic set: C/K/eccentricity per pattern, spectrum loads, ρ preference.
                    int si = Array.IndexOf(args, "--seismic");
                    if (si > 0 && si + 1 < args.Length)
                    {
                        sap.SetModelIsLocked(false);
                        Say("seismic: " + SeismicSet(sap, Path.GetFullPath(args[si + 1])));
                        sap.SetPresentUnits(eUnits.kN_m_C);
                    }
                }

                // Beams inside wall lines: detected geometrically from the walls, section set
                // to none.
                if (!args.Contains("--keep-inwall-beams"))
                {
                    sap.SetModelIsLocked(false);
                    Say("beams inside walls → None: " + NullInWallBeams(sap));
                    sap.SetPresentUnits(eUnits.kN_m_C);
                }

                if (args.Contains("--fifty"))
                {
                    // Nested 50 % wall bundle.
                    sap.SetModelIsLocked(false);
                    // Fifty.Build receives the API, model, working file, bundle, arguments and the
                    // logging delegate, and its returned report is logged. The model is unlocked
                    // again after the call.
                    Say("50 % wall model: " + Fifty.Build(api, sap, workEdb, bundle, args, Say));
                    sap.SetModelIsLocked(false);
                    sap.SetPresentUnits(eUnits.kN_m_C);
                }
                if (args.Contains("--wall25") || args.Contains("--wall25-pack"))
                {
                    sap.SetModelIsLocked(false);
                    // Same calling pattern for the frame-only 25 % variant, triggered by either
                    // --wall25 or --wall25-pack.
                    Say("25 % frame model: " + Wall25Export.Build(api, sap, workEdb, bundle, args, Say));
                    sap.SetModelIsLocked(false);
                    sap.SetPresentUnits(eUnits.kN_m_C);
                }

            }
            var swTables = Stopwatch.StartNew();
            // Model tables before the solve.
            ExportTables(sap, tablesDir, null, "model", isSteel);
            ExportSprings(sap, tablesDir);
            Say("tables & springs exported in " + swTables.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");

            // Stiffness case: Dead if it is a linear static case, otherwise the first linear
            // static case.
            int nls = 0; string[] lcases = null;
            sap.LoadCases.GetNameList(ref nls, ref lcases, eLoadCaseType.LinearStatic);
            // The stiffness case is "Dead" when that case is linear static, otherwise the first
            // linear static case, or "" when there is none. For example, {"EX","Dead"} gives
            // "Dead" and {"EX","Live"} gives "EX".
            string stiff = (lcases != null && lcases.Contains("Dead")) ? "Dead" : (lcases != null && lcases.Length > 0 ? lcases[0] : "");
            Say("linearStaticCases=" + nls + " stiffnessCase=" + stiff);

            // Point the solver's stiffness case at that linear case, save and solve.
            int a1 = 0, a2 = 0, a3 = 0, a4 = 0, a5 = 0; string a6 = "";
            // Reads the current solver options and writes them back with only the last value, the
            // stiffness case name, replaced.
            sap.Analyze.GetSolverOption_3(ref a1, ref a2, ref a3, ref a4, ref a5, ref a6);
            sap.Analyze.SetSolverOption_3(a1, a2, a3, a4, a5, stiff);
            // Saves the edited working copy before analysis; only the return code is logged.
            int sret = sap.File.Save(workEdb);
            Say("save ret " + sret);
            sap.SetModelIsLocked(false);
            // An empty name with the all-cases flag marks every load case to run.
            sap.Analyze.SetRunCaseFlag("", true, true);
            var swRun = Stopwatch.StartNew();
            ret = sap.Analyze.RunAnalysis();
            double runSeconds = swRun.Elapsed.TotalSeconds;
            Say("RunAnalysis ret " + ret + " " + runSeconds.ToString("0.0", CI) + " s (stiffness case " + stiff + ")");
            // A failed analysis returns 1; finally still exits ETABS.
            if (ret != 0) { Say("ERROR: sap.Analyze.RunAnalysis failed with ret=" + ret); return 1; }

            // Copy the analysis text outputs into the bundle.
            foreach (var ext in new[] { "TXA", "TXE", "TXC", "TXK", "TXM" })
            {
                string loutSrc = Path.ChangeExtension(workEdb, "." + ext);
                if (File.Exists(loutSrc))
                {
                    string loutDst = Path.Combine(etabsDir, "model." + ext);
                    File.Copy(loutSrc, loutDst, true);
                    Say("copied " + ext + " (" + new FileInfo(loutDst).Length + " B)");
                }
                else Say("missing " + ext);
            }

            // Units are set again so the joint coordinates and results are written in kN and m.
            sap.SetPresentUnits(eUnits.kN_m_C);
            var swRes = Stopwatch.StartNew();
            // The returned case list is the one written into the manifest.
            var cases = ExportResults(sap, resultsDir);
            Say("results exported (" + cases.Count + " cases) in " + swRes.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");

            // Optional design run: steel for steel structures, concrete otherwise.
            bool doDesign = args.Contains("--design");
            // --design is dropped from nested-run arguments, so only the main bundle ever runs a
            // design.
            if (doDesign)
            {
                swRun.Restart();
                if (isSteel)
                {
                    // The design return code is only logged; the tables are exported whatever it
                    // is.
                    int dr = sap.DesignSteel.StartDesign();
                    Say("steel design ret " + dr + " " + swRun.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
                    sap.SetPresentUnits(eUnits.kN_m_C);

                    int dnl = 0;
                    string[] dlcs = null;
                    // Every load case and combination is selected for display so the design tables
                    // cover all of them; a null combination list is replaced by an empty array.
                    sap.LoadCases.GetNameList(ref dnl, ref dlcs);
                    sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref dlcs);

                    string[] dcombos = null;
                    sap.RespCombo.GetNameList(ref dnl, ref dcombos);
                    dcombos = dcombos ?? new string[0];
                    sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref dcombos);

                    // Steel design and result tables as chosen by SteelSupport, indexed in
                    // _index-design.txt. Files share tablesDir with the model pass, so a table
                    // exported in both passes replaces the earlier CSV.
                    ExportTables(sap, tablesDir, k => EtabsDelta.Export.SteelSupport.IsSteelDesignOrResultTable(k, true), "design", true);
                }
                else
                {
                    int dr = sap.DesignConcrete.StartDesign();
                    Say("concrete design ret " + dr + " " + swRun.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
                    sap.SetPresentUnits(eUnits.kN_m_C);

                    int dnl = 0;
                    string[] dlcs = null;
                    sap.LoadCases.GetNameList(ref dnl, ref dlcs);
                    sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref dlcs);

                    string[] dcombos = null;
                    sap.RespCombo.GetNameList(ref dnl, ref dcombos);
                    dcombos = dcombos ?? new string[0];
                    sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref dcombos);

                    // Concrete whitelist: every table whose key starts with "Concrete", plus
                    // drifts, beam and column forces, pier forces, irregularity checks, base
                    // reactions and story forces.
                    ExportTables(sap, tablesDir, k => k.StartsWith("Concrete", StringComparison.OrdinalIgnoreCase) || k == "Story Drifts" || k == "Joint Drifts"
                        || k.StartsWith("Element Forces - Beams") || k.StartsWith("Element Forces - Columns")
                        || k.StartsWith("Pier Forces") || k == "Story Max Over Avg Displacements"
                        || k == "Diaphragm Max Over Avg Drifts" || k == "Base Reactions" || k == "Story Forces", "design", false);
                }
            }

            // Steel without design: the steel whitelist of tables, with all cases and
            // combinations selected for display.
            else if (isSteel)
            {
                int snl = 0;
                string[] slin = null;
                sap.LoadCases.GetNameList(ref snl, ref slin);
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref slin);
                string[] scombo = null;
                sap.RespCombo.GetNameList(ref snl, ref scombo);
                scombo = scombo ?? new string[0];
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref scombo);
                // Steel models get their table set even without --design, tagged "steel".
                ExportTables(sap, tablesDir, k => EtabsDelta.Export.SteelSupport.IsSteelDesignOrResultTable(k, true), "steel", true);
            }

            else
            {
                // Concrete (default) path: export piers / storys / diaphragms.
                int dnl = 0;
                string[] dlcs = null;
                sap.LoadCases.GetNameList(ref dnl, ref dlcs);
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref dlcs);

                // Concrete without design exports only pier forces, the two max-over-average
                // tables, base reactions and story forces, tagged "piers".
                ExportTables(sap, tablesDir, k => k == "Pier Forces" || k == "Story Max Over Avg Displacements"
                    || k == "Diaphragm Max Over Avg Drifts" || k == "Base Reactions" || k == "Story Forces", "piers", false);
            }

            string ver = "21";
            // Uses the text before the first dot of the file version; with no dot, or a dot at
            // position 0, the whole string is used, and an empty version keeps "21".
            if (!string.IsNullOrEmpty(fileVersion)) { int dot = fileVersion.IndexOf('.'); ver = dot > 0 ? fileVersion.Substring(0, dot) : fileVersion; }
            // The manifest is assembled by hand. Values are inserted as they are, apart from
            // backslashes in the source file name, which become '/'.
            var m = new StringBuilder();
            m.Append("{\n");
            m.Append("  \"format\": \"delta-bundle\",\n  \"version\": 1,\n");
            m.Append("  \"structureType\": \"" + (isSteel ? "steel" : "concrete") + "\",\n");
            m.Append("  \"source\": \"" + Path.GetFileName(src).Replace("\\", "/") + "\",\n");
            m.Append("  \"etabs\": \"" + ver + "\",\n  \"databaseUnits\": \"" + du + "\",\n  \"stiffnessCase\": \"" + stiff + "\",\n");
            m.Append("  \"cases\": [" + string.Join(", ", cases.Select(c => "\"" + c + "\"")) + "],\n");
            // Holds only the changes file name, or JSON null when no --changes was given.
            m.Append("  \"changes\": " + (changes != null ? "\"" + Path.GetFileName(changes) + "\"" : "null") + ",\n");
            m.Append("  \"analysisSeconds\": " + runSeconds.ToString("0.0", CI) + ",\n");
            // exportSeconds is the whole Run time so far, so it includes the analysis time.
            m.Append("  \"exportSeconds\": " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + "\n}\n");
            File.WriteAllText(Path.Combine(bundle, "manifest.json"), m.ToString(), new UTF8Encoding(false));
            Say("bundle ready in " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
            return 0;
        }
        catch (Exception ex)
        {
            // Logs the HRESULT in hex, the exception type, message, full trace and any inner
            // exception, then returns 1.
            Say("EXCEPTION [0x" + ex.HResult.ToString("X8") + "] " + ex.GetType().FullName + ": " + ex.Message);
            Say(ex.ToString());
            if (ex.InnerException != null) Say("INNER: " + ex.InnerException);
            return 1;
        }
        finally
        {
            // Asks ETABS to close without saving and ignores errors. If this run's process was
            // identified, it waits 3 s and kills it if it is still running.
            if (api != null) { try { api.ApplicationExit(false); } catch { } }
            if (pid != 0)
            {
                Thread.Sleep(3000);
                try { var p = Process.GetProcessById(pid); if (!p.HasExited) p.Kill(); } catch { }
            }
            Say("=== deltaexport end (elapsed " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s) ===");
            // Closing here means Main's later console messages about nested bundles are not in
            // this log.
            if (_log != null) _log.Close();
        }
    }

    // Changes are applied in the kN/m/°C present units. One change per line:
    //   steel,<old>,<new>                make sure section <new> exists, then FrameObj.SetSection
    //   wallprop,<new>,<from>,<thick>    new shell wall section = copy of <from> at <thick>
    //   area,<name>,<section>            AreaObj.SetProperty
    //   release,<frame>                  release M2/M3 (idx 4,5) at both ends
    //   areamod,<area>,<m>               scale the stiffness modifiers by <m>
    //   jmod,<frame>,<m>                 J modifier := <m>
    //   frame,<frame>,<w>,<h>[,col,...]  rectangular clone of the frame's section, rebar copied
    static int ApplyChanges(cSapModel sap, string csv)
    {
        // Counts lines whose final ETABS call returned 0; lines with unknown commands or failing
        // calls are not counted.
        int applied = 0;
        // Key: original section + "|" + every field after the frame name. For example, frames B1
        // and B2 that both use section S with "frame,B1,0.3,0.6" and "frame,B2,0.3,0.6" share the
        // signature "S|0.3|0.6" and therefore one clone.
        var clones = new Dictionary<string, string>();   // clone reuse
        // Loaded on the first steel line and then handed to every EnsureSteelSection call;
        // rootOrder is passed by reference and kept across lines.
        HashSet<string> steelNames = null;               // lazy: existing frame sections
        string rootOrder = null;
        foreach (var raw in File.ReadAllLines(csv))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Fields are split on commas and trimmed. Only "steel" is matched case-insensitively;
            // every other command word must be lower case.
            string[] t = line.Split(',').Select(x => x.Trim()).ToArray();
            if (t[0].Equals("steel", StringComparison.OrdinalIgnoreCase) && t.Length >= 3)
            {
                // steel,<old>,<new>: make sure <new> exists, then assign it.
                if (steelNames == null) steelNames = EtabsDelta.Export.SteelSupport.GetExistingFrameSections(sap);
                string oldSec = t[1], newSec = t[2];
                EtabsDelta.Export.SteelSupport.EnsureSteelSection(sap, newSec, oldSec, steelNames, ref rootOrder, Say);
                // The change counts when this SetSection returns 0, whatever EnsureSteelSection
                // reported.
                int r = sap.FrameObj.SetSection(oldSec, newSec, eItemType.Objects);
                Say("  steel " + oldSec + " -> " + newSec + " ret " + r);
                if (r == 0) applied++;
            }
            else if (t[0] == "wallprop")
            {
                eWallPropType wpt = eWallPropType.Specified; eShellType shl = eShellType.ShellThin;
                string parent = "", fmat = "", cmat = ""; double old = 0; int col = 0;
                // GetWall's result is only logged. If it fails, SetWall still runs with the
                // initial values, with the given thickness, default colour (-1) and empty notes
                // and GUID.
                int gr = sap.PropArea.GetWall(t[2], ref wpt, ref shl, ref parent, ref old, ref col, ref fmat, ref cmat);
                int r = sap.PropArea.SetWall(t[1], wpt, shl, parent, double.Parse(t[3], CI), -1, "", "");
                // SetWall does not carry the modifiers; copy them from the source section.
                double[] pm = null;
                if (sap.PropArea.GetModifiers(t[2], ref pm) == 0 && pm != null)
                    sap.PropArea.SetModifiers(t[1], ref pm);
                Say("  wall section " + t[1] + " = " + t[2] + " at " + t[3] + " m (get " + gr + ", set " + r + ")");
                if (r == 0) applied++;
            }
            else if (t[0] == "area")
            {
                int r = sap.AreaObj.SetProperty(t[1], t[2], eItemType.Objects);
                Say("  area " + t[1] + " -> " + t[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (t[0] == "release")
            {
                // Existing releases and partial-fixity values are read first, so only the M2 and
                // M3 flags at both ends change and everything else is kept.
                bool[] i1 = new bool[6], i2 = new bool[6];
                double[] s1 = new double[6], s2 = new double[6];
                sap.FrameObj.GetReleases(t[1], ref i1, ref i2, ref s1, ref s2);
                i1[4] = i1[5] = i2[4] = i2[5] = true;
                int r = sap.FrameObj.SetReleases(t[1], ref i1, ref i2, ref s1, ref s2, eItemType.Objects);
                Say("  release " + t[1] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (t[0] == "areamod")
            {
                double[] mods = null;
                sap.AreaObj.GetModifiers(t[1], ref mods);
                // A missing or short array becomes ten ones. For example, with all modifiers at 1
                // and m = 0.7, the first eight become 0.7 and the last two stay 1.
                if (mods == null || mods.Length < 10) mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
                double f = double.Parse(t[2], CI);
                for (int i = 0; i < 8; i++) mods[i] *= f;       // stiffness modifiers; mass and weight stay
                int r = sap.AreaObj.SetModifiers(t[1], ref mods, eItemType.Objects);
                Say("  areamod " + t[1] + " × " + t[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (t[0] == "jmod")
            {
                double[] mods = null;
                sap.FrameObj.GetModifiers(t[1], ref mods);
                // A missing or short array becomes eight ones. Index 3 is replaced, not scaled:
                // "jmod,B12,0.15" sets it to 0.15.
                if (mods == null || mods.Length < 8) mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
                mods[3] = double.Parse(t[2], CI);
                int r = sap.FrameObj.SetModifiers(t[1], ref mods, eItemType.Objects);
                Say("  jmod " + t[1] + " -> " + t[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (t[0] == "frame")
            {
                // Width w and depth h are in metres. SetRectangle receives depth first, then
                // width, and the material read from the original section.
                double w = double.Parse(t[2], CI), h = double.Parse(t[3], CI);
                string secA = "", secB = "";
                sap.FrameObj.GetSection(t[1], ref secA, ref secB);
                string sig = secA + "|" + string.Join("|", t.Skip(2));
                string clone;
                if (!clones.TryGetValue(sig, out clone))
                {
                    string rfile = "", mat = "", notes = "", guid = ""; double t3o = 0, t2o = 0; int cl = 0;
                    sap.PropFrame.GetRectangle(secA, ref rfile, ref mat, ref t3o, ref t2o, ref cl, ref notes, ref guid);
                    double[] mods = null; sap.PropFrame.GetModifiers(secA, ref mods);
                    // Name from the centimetre size plus the clone count, for example w 0.4 and h
                    // 0.6 as the first clone give "D40X60_0". The count suffix keeps names unique
                    // when two signatures share a size.
                    clone = "D" + Math.Round(w * 100) + "X" + Math.Round(h * 100) + "_" + clones.Count;
                    sap.PropFrame.SetRectangle(clone, mat, h, w, -1, "", "");
                    if (mods != null) sap.PropFrame.SetModifiers(clone, ref mods);
                    // Copy the reinforcement definition to the clone; a "col" change overrides
                    // the column bars and ties.
                    int rtype = 0; sap.PropFrame.GetTypeRebar(secA, ref rtype);
                    // Rebar type 1 copies column rebar and type 2 beam rebar; any other type gives
                    // a clone without copied rebar.
                    if (rtype == 1)
                    {
                        string mLong = "", mConf = "", reb = "", tie = "";
                        int pattern = 0, confine = 0, nC = 0, n3b = 0, n2b = 0, n2t = 0, n3t = 0;
                        double cov = 0, tieSp = 0; bool db = false;
                        sap.PropFrame.GetRebarColumn(secA, ref mLong, ref mConf, ref pattern, ref confine, ref cov,
                            ref nC, ref n3b, ref n2b, ref reb, ref tie, ref tieSp, ref n2t, ref n3t, ref db);
                        // Column override with at least 13 fields, for example
                        // "frame,C1,0.5,0.5,col,4,4,20d,10d,0.1,3,3,0": bar counts along 3 and 2,
                        // bar size, tie size, tie spacing, tie counts along 2 and 3, and "1" for
                        // designed, anything else for check.
                        if (t.Length >= 13 && t[4] == "col")
                        {
                            n3b = int.Parse(t[5], CI); n2b = int.Parse(t[6], CI);
                            reb = t[7]; tie = t[8]; tieSp = double.Parse(t[9], CI);
                            n2t = int.Parse(t[10], CI); n3t = int.Parse(t[11], CI);
                            db = t[12] == "1";
                        }
                        int rr = sap.PropFrame.SetRebarColumn(clone, mLong, mConf, pattern, confine, cov, nC, n3b, n2b,
                            reb, tie, tieSp, n2t, n3t, db);
                        Say("  section " + clone + ": column rebar " + n3b + "×" + n2b +
                            " " + reb + ", ties " + tie + "@" + tieSp + " " + n2t + "×" + n3t +
                            (db ? " designed" : " check") + " ret " + rr);
                    }
                    else if (rtype == 2)
                    {
                        string lt = "", rt = ""; double ta = 0, bi = 0, es = 0, er = 0, bb = 0, eb = 0;
                        sap.PropFrame.GetRebarBeam(secA, ref lt, ref rt, ref ta, ref bi, ref es, ref er, ref bb, ref eb);
                        int rr = sap.PropFrame.SetRebarBeam(clone, lt, rt, ta, bi, es, er, bb, eb);
                        Say("  section " + clone + ": beam rebar covers " + ta + "/" + bi + " ret " + rr);
                    }
                    // The clone is cached even when the rebar copy failed, so later identical
                    // lines reuse it as it is.
                    clones[sig] = clone;
                }
                // The change counts on the frame assignment alone.
                int r = sap.FrameObj.SetSection(t[1], clone, eItemType.Objects);
                Say("  frame " + t[1] + " " + secA + " -> " + clone + " ret " + r);
                if (r == 0) applied++;
            }
        }
        return applied;
    }

    // Beams inside walls: a horizontal beam parallel to a wall (within 5°), within 0.15 m of
    // its plane and covered in plan by walls over at least half its length. Walls whose pier
    // label starts with RW are not considered. Sets the section to None and returns a short
    // report; leaves the present units at kN/m/°C.
    static string NullInWallBeams(cSapModel sap)
    {
        sap.SetPresentUnits(eUnits.kN_m_C);

        // Global coordinates of a point, in metres because the units were set just before.
        Func<string, double[]> Coord = p =>
        {
            double x = 0, y = 0, z = 0;
            sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global");
            return new[] { x, y, z };
        };

        // Wall footprints: the two farthest corners in plan and the z span of each wall area.
        var footprints = new List<double[]>();   // x1,y1,x2,y2(corners), zmin,zmax
        {
            int na = 0;
            string[] names = null;
            sap.AreaObj.GetNameList(ref na, ref names);
            foreach (string an in names ?? new string[0])
            {
                eAreaDesignOrientation o = eAreaDesignOrientation.Null;
                sap.AreaObj.GetDesignOrientation(an, ref o);
                if (o != eAreaDesignOrientation.Wall) continue;
                string pier = ""; sap.AreaObj.GetPier(an, ref pier);
                // Pier labels starting with RW are compared after trimming and case-insensitively;
                // a null label counts as empty.
                if ((pier ?? "").Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
                int np = 0; string[] pts = null;
                sap.AreaObj.GetPoints(an, ref np, ref pts);
                // Areas with fewer than three points are not treated as walls.
                if (np < 3) continue;
                var cs = pts.Take(np).Select(Coord).ToList();
                // Scans every point pair for the greatest plan distance. For corners (0,0,0),
                // (4,0,0), (4,0,3) and (0,0,3) the first pair found at 16 m² is (0,0)-(4,0),
                // giving the footprint x 0..4, y 0, with z 0..3.
                double[] a = null, b = null; double best = -1;
                foreach (var p1 in cs)
                    foreach (var p2 in cs)
                    {
                        double d = (p1[0] - p2[0]) * (p1[0] - p2[0]) + (p1[1] - p2[1]) * (p1[1] - p2[1]);
                        if (d > best) { best = d; a = p1; b = p2; }
                    }
                // A plan length under 0.1 m (squared under 0.01) has no usable axis; this also
                // keeps ul above zero further down.
                if (best < 0.01) continue;
                footprints.Add(new[] { a[0], a[1], b[0], b[1], cs.Min(p => p[2]), cs.Max(p => p[2]) });
            }
        }
        // About 0.9962, the cosine threshold for the 5° parallel test.
        double cos5 = Math.Cos(5 * Math.PI / 180);
        var done = new List<string>();
        int failed = 0;
        int nf = 0;
        string[] frames = null;
        sap.FrameObj.GetNameList(ref nf, ref frames);
        foreach (string fn in frames ?? new string[0])
        {
            eFrameDesignOrientation fo = eFrameDesignOrientation.Null;
            sap.FrameObj.GetDesignOrientation(fn, ref fo);
            // Only beam-oriented frames are checked; frames already at section None are skipped.
            if (fo != eFrameDesignOrientation.Beam) continue;
            string cur = "", name = "";
            sap.FrameObj.GetSection(fn, ref cur, ref name);
            if (string.Equals(cur, "None", StringComparison.OrdinalIgnoreCase)) continue;
            string p1n = "", p2n = "";
            sap.FrameObj.GetPoints(fn, ref p1n, ref p2n);
            double[] q1 = Coord(p1n), q2 = Coord(p2n);
            // Horizontal means the end heights differ by at most 0.05 m; bz takes the height of
            // the first end.
            if (Math.Abs(q1[2] - q2[2]) > 0.05) continue;
            double dx = q2[0] - q1[0], dy = q2[1] - q1[1], len = Math.Sqrt(dx * dx + dy * dy);
            double bz = q1[2];
            if (len < 0.000001) continue;
            double cover = 0;
            foreach (var w in footprints)
            {
                // The beam lies within the wall's z span, above its base.
                if (w[5] < bz - 0.05 || w[4] >= bz - 0.05) continue;
                double ux = (w[2] - w[0]), uy = (w[3] - w[1]);
                double ul = Math.Sqrt(ux * ux + uy * uy); ux /= ul; uy /= ul;
                // The absolute cosine between the beam and wall axes must be at least cos5, so
                // either direction of travel counts as parallel.
                if (Math.Abs((dx * ux + dy * uy) / len) < cos5) continue;
                // Perpendicular plan distance of a point from the wall axis; both beam ends must
                // be within 0.15 m.
                Func<double[], double> side = p => Math.Abs((p[0] - w[0]) * uy - (p[1] - w[1]) * ux);
                if (side(q1) > 0.15 || side(q2) > 0.15) continue;
                double t1 = (q1[0] - w[0]) * ux + (q1[1] - w[1]) * uy, t2 = (q2[0] - w[0]) * ux + (q2[1] - w[1]) * uy;
                // Overlap of the beam's projection with [0, ul]. For a 4 m wall with t1 = −1 and
                // t2 = 3 this gives min(4,3) − max(0,−1) = 3. Overlaps are added over all walls,
                // so collinear walls add up.
                cover += Math.Max(0, Math.Min(ul, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2)));
            }
            // The beam qualifies when cover ≥ 0.5·len − 0.05; for example a 5 m beam needs at
            // least 2.45 m.
            if (cover < 0.5 * len - 0.05) continue;
            string gr = "", st = "";
            // Beams are reported by label and story, for example "B5/Story1".
            sap.FrameObj.GetLabelFromName(fn, ref gr, ref st);
            if (sap.FrameObj.SetSection(fn, "None", eItemType.Objects) == 0) done.Add(gr + "/" + st);
            else failed++;
        }
        // Report form: count, then any failures, then the label/story list, for example "2 beams:
        // B5/Story1 B6/Story1".
        return done.Count + " beams" + (failed > 0 ? " (" + failed + " failed)" : "") + (done.Count > 0 ? ": " + string.Join(" ", done) : "");
    }

    // Seismic factor: multiplies the 2800 user-coefficient table (C of every row) and every
    // spectrum load (SF) by the same factor. Unit-invariant quantities, so the session units are
    // left untouched. Returns a report string for the log/bundle.
    static string SeismicFactor(cSapModel sap, double f)
    {
        var lines = new List<string>();
        int tn = 0, tbase = 0;
        string[] ft = null, edits = null;
        // The table comes back flattened row-major with ft.Length fields per row; a row's C cell
        // is edits[r*w + iC].
        int rt = sap.DatabaseTables.GetTableForEditingArray("Load Pattern Definitions - Auto Seismic - User Coefficient", "", ref tn, ref ft, ref tbase, ref edits);
        if (rt == 0 && ft != null && tbase > 0)
        {
            int w = ft.Length;
            int iC = Array.IndexOf(ft, "C");
            int iName = Array.IndexOf(ft, "Name");
            if (iC < 0) lines.Add("no C field in Load Pattern Definitions - Auto Seismic - User Coefficient: " + string.Join("|", ft));
            else
            {
                for (int r = 0; r < tbase; r++)
                {
                    double c;
                    // Unparsable C cells are left as they are. For example, C 0.12 with f 1.25 is
                    // stored as 0.15 and logged under the row's Name, or under its row index when
                    // there is no Name field.
                    if (double.TryParse(edits[r * w + iC], NumberStyles.Float, CI, out c)) { edits[r * w + iC] = (c * f).ToString("R", CI); lines.Add((iName >= 0 ? edits[r * w + iName] : r.ToString()) + " C " + c.ToString("0.#####", CI) + " → " + (c * f).ToString("0.#####", CI)); }
                }
                int st = sap.DatabaseTables.SetTableForEditingArray("Load Pattern Definitions - Auto Seismic - User Coefficient", ref tn, ref ft, tbase, ref edits);
                int ae = 0, ab = 0, aw = 0, aws = 0; string sg = "";
                // The edited table only takes effect on apply. The return code and the fatal and
                // error counts are logged, with the message only when there are errors.
                int ast = sap.DatabaseTables.ApplyEditedTables(true, ref ae, ref ab, ref aw, ref aws, ref sg);
                lines.Add("table set " + st + ", apply " + ast + " (fatal " + ae + ", errors " + ab + ")" + (ae + ab > 0 ? " " + sg : ""));
            }
        }
        else lines.Add("Load Pattern Definitions - Auto Seismic - User Coefficient: get ret " + rt);

        int nrs = 0;
        string[] names = null;
        // Every response spectrum case is scaled; cases whose loads cannot be read, or that have
        // no loads, are skipped.
        sap.LoadCases.GetNameList(ref nrs, ref names, eLoadCaseType.ResponseSpectrum);
        foreach (string nm in names ?? new string[0])
        {
            int n = 0;
            string[] func = null, porc = null, sfld = null;
            double[] sf = null, ang = null;
            int ok = sap.LoadCases.ResponseSpectrum.GetLoads(nm, ref n, ref func, ref porc, ref sf, ref sfld, ref ang);
            if (ok != 0 || n == 0) continue;
            // The first load's factor before scaling is kept only for the log line.
            double s0 = sf[0];
            for (int i = 0; i < n; i++) sf[i] = sf[i] * f;
            int sr = sap.LoadCases.ResponseSpectrum.SetLoads(nm, n, ref func, ref porc, ref sf, ref sfld, ref ang);
            lines.Add(nm + " SF " + s0.ToString("0.#####", CI) + " → " + sf[0].ToString("0.#####", CI) + " ret " + sr);
        }
        return string.Join("; ", lines);
    }

    // Full seismic set: per-pattern C/K/eccentricity rows, per-spectrum-load eccentricity and
    // factor, response-combination factors, and the design preference ρ.
    static string SeismicSet(cSapModel sap, string file)
    {
        var log = new List<string>();
        var patV = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);   // C, K
        var spec = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var ecc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var combos = new List<string[]>();
        double rho = double.NaN;
        var topS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Line forms: "rhopref,ρ", "pattern,<name>,C,K", "spectrum,<case>,SF", "ecc,<name>,ratio",
        // "top,<name>,story" and "combo,<combo>,<case>,factor". Fields are not trimmed except the
        // top story, a later line for the same name replaces an earlier one, and lines starting
        // with '#' are ignored.
        foreach (var raw in File.ReadAllLines(file))
        {
            var t = raw.Split(',');
            if (raw.StartsWith("#")) continue;
            if (t[0] == "rhopref" && t.Length >= 2) rho = double.Parse(t[1], CI);
            else if (t.Length >= 3 && t[0] == "pattern" && t.Length >= 4) patV[t[1]] = new[] { double.Parse(t[2], CI), double.Parse(t[3], CI) };
            else if (t.Length >= 3 && t[0] == "spectrum") spec[t[1]] = double.Parse(t[2], CI);
            else if (t.Length >= 3 && t[0] == "ecc") ecc[t[1]] = double.Parse(t[2], CI);
            else if (t.Length >= 3 && t[0] == "top") topS[t[1]] = t[2].Trim();
            else if (t.Length >= 4 && t[0] == "combo") combos.Add(t);
        }
        if (combos.Count > 0)
        {
            int okc = 0, badc = 0;
            foreach (var c in combos)
            {
                eCNameType it = eCNameType.LoadCase;
                // Sets the factor of load case c[2] in combination c[3]... in combination c[1] to
                // c[3]; the count of successes and failures is logged.
                if (sap.RespCombo.SetCaseList(c[1], ref it, c[2], double.Parse(c[3], CI)) == 0) okc++; else badc++;
            }
            log.Add("ρ: " + okc + " combo factors set" + (badc > 0 ? ", " + badc + " failed" : ""));
        }
        // NaN marks that no rhopref line was given, so no preference table is touched.
        if (!double.IsNaN(rho))
            // ρ goes into the ACI 318-14 concrete frame and shear wall design preferences.
            foreach (string key in new[] { "Concrete Frame Design Preferences - ACI 318-14",
                    "Shear Wall Design Preferences - ACI 318-14" })
                log.Add(key + " «Design System Rho» = " + rho.ToString("0.###", CI) + ": " + SetPref(sap, key, "Design System Rho", rho));

        sap.SetPresentUnits(eUnits.kN_m_C);
        int tn = 0, tbase = 0;
        string[] ft = null, edits = null;
        int rt = sap.DatabaseTables.GetTableForEditingArray("Load Pattern Definitions - Auto Seismic - User Coefficient", "", ref tn, ref ft, ref tbase, ref edits);
        if (rt == 0 && ft != null && tbase > 0)
        {
            int w = ft.Length;
            int iC = Array.IndexOf(ft, "C");
            int iK = Array.IndexOf(ft, "K");
            int iName = Array.IndexOf(ft, "Name");
            // Accepts either field spelling; without either, ecc rows cannot be edited.
            int iE = Array.IndexOf(ft, "EccRatio"); if (iE < 0) iE = Array.IndexOf(ft, "Ecc Ratio");
            // Name, C and K are all needed; without any of them no row in the table is changed.
            if (iC < 0 || iK < 0 || iName < 0) log.Add("fields missing in Load Pattern Definitions - Auto Seismic - User Coefficient: " + string.Join("|", ft));
            else
            {
                for (int r = 0; r < tbase; r++)
                {
                    double[] v;
                    // The C and K values from the file replace the row's values; they are not
                    // scaled.
                    if (patV.TryGetValue(edits[r * w + iName], out v)) { log.Add(edits[r * w + iName] + " C " + edits[r * w + iC] + "->" + v[0].ToString("0.######", CI) + " K " + edits[r * w + iK] + "->" + v[1].ToString("0.#####", CI)); edits[r * w + iC] = v[0].ToString("R", CI); edits[r * w + iK] = v[1].ToString("R", CI); }
                    double e;
                    string top;
                    if (topS.TryGetValue(edits[r * w + iName], out top))
                    {
                        // The top-story field is looked up under both spellings; when absent, the
                        // override is only logged.
                        int iTop = Array.IndexOf(ft, "TopStory"); if (iTop < 0) iTop = Array.IndexOf(ft, "Top Story");
                        if (iTop < 0) log.Add("no Top Story field in Load Pattern Definitions - Auto Seismic - User Coefficient: " + string.Join("|", ft));
                        else { log.Add(edits[r * w + iName] + " top " + edits[r * w + iTop] + "->" + top); edits[r * w + iTop] = top; }
                    }
                    if (ecc.TryGetValue(edits[r * w + iName], out e))
                    {
                        // A missing eccentricity field clears every ecc entry, which also cancels
                        // the spectrum eccentricity updates further down.
                        if (iE < 0) { log.Add("no eccentricity field in Load Pattern Definitions - Auto Seismic - User Coefficient: " + string.Join("|", ft)); ecc.Clear(); }
                        else { log.Add(edits[r * w + iName] + " ecc " + edits[r * w + iE] + "->" + e.ToString("0.#####", CI)); edits[r * w + iE] = e.ToString("R", CI); }
                    }
                }
                int st = sap.DatabaseTables.SetTableForEditingArray("Load Pattern Definitions - Auto Seismic - User Coefficient", ref tn, ref ft, tbase, ref edits);
                int ae = 0, ab = 0, aw = 0, aws = 0; string sg = "";
                int ast = sap.DatabaseTables.ApplyEditedTables(true, ref ae, ref ab, ref aw, ref aws, ref sg);
                log.Add("table set " + st + ", apply " + ast + " (fatal " + ae + ", errors " + ab + ")" + (ae + ab > 0 ? " " + sg : ""));
            }
        }
        else log.Add("Load Pattern Definitions - Auto Seismic - User Coefficient: get ret " + rt);

        foreach (var kv in spec)
        {
            int n = 0;
            string[] func = null, porc = null, sfld = null;
            double[] sf = null, ang = null;
            if (sap.LoadCases.ResponseSpectrum.GetLoads(kv.Key, ref n, ref func, ref porc, ref sf, ref sfld, ref ang) != 0 || n == 0) { log.Add(kv.Key + ": no loads"); continue; }
            double s0 = sf[0];
            // Sets the first load's factor to the given value and keeps the others' ratio to it.
            // For example, {9.81, 2.943} with 4.9 gives {4.9, 1.47}. When the first factor is 0,
            // every load gets the value.
            for (int i = 0; i < n; i++) sf[i] = s0 != 0 ? sf[i] / s0 * kv.Value : kv.Value;
            int sr = sap.LoadCases.ResponseSpectrum.SetLoads(kv.Key, n, ref func, ref porc, ref sf, ref sfld, ref ang);
            log.Add(kv.Key + " SF " + s0.ToString("0.#####", CI) + "->" + sf[0].ToString("0.#####", CI) + " ret " + sr);
        }
        // The same ecc names are applied to response spectrum cases; names that are not spectrum
        // cases fail GetEccentricity and are skipped without a log line.
        foreach (var kv in ecc)
        {
            double cur = 0;
            if (sap.LoadCases.ResponseSpectrum.GetEccentricity(kv.Key, ref cur) == 0)
            {
                int er = sap.LoadCases.ResponseSpectrum.SetEccentricity(kv.Key, kv.Value);
                log.Add(kv.Key + " ecc " + cur.ToString("0.#####", CI) + "->" + kv.Value.ToString("0.#####", CI) + " ret " + er);
            }
        }
        return string.Join("; ", log);
    }

    // Writes one preference cell at the named column of the keyed table and applies it.
    static string SetPref(cSapModel sap, string key, string col, double value)
    {
        int ver = 0, br = 0; string[] fl = null, data = null;
        // Fails when the table cannot be read or has no rows.
        if (sap.DatabaseTables.GetTableForEditingArray(key, "", ref ver, ref fl, ref br, ref data) != 0 || fl == null || br < 1) return "table not read";
        // Tries the exact column name first, then the name with spaces removed, then the short
        // form.
        int iy = Array.IndexOf(fl, col); if (iy < 0) iy = Array.IndexOf(fl, col.Replace(" ", ""));   // field name without spaces
        if (iy < 0 && col == "Design System Rho") iy = Array.IndexOf(fl, "Rho");   // short field name
        if (iy < 0) return "no field «" + col + "» (" + string.Join("|", fl) + ")";
        // Every row gets the same value, formatted "0.###": 1.2 stays "1.2" and 1.3333 becomes
        // "1.333".
        for (int r = 0; r < br; r++) data[r * fl.Length + iy] = value.ToString("0.###", CI);
        int set = sap.DatabaseTables.SetTableForEditingArray(key, ref ver, ref fl, br, ref data);
        int fat = 0, err = 0, fail = 0, warn = 0; string sg = "";
        int ret = sap.DatabaseTables.ApplyEditedTables(true, ref fat, ref err, ref fail, ref warn, ref sg);
        // Returns "ok" only when set, apply and both error counts are all zero; otherwise the
        // codes and the message.
        return (set != 0 || ret != 0 || fat + err != 0) ? "set " + set + ", apply " + ret + " (fatal " + fat + ", errors " + err + ") " + sg : "ok";
    }

    // Writes every non-empty database table that passes the filter to CSV (file name from the
    // table key) and lists the return codes in _index-<tag>.txt. Without a filter, tables that
    // match a skip word are left out, except the listed concrete design inputs and, for steel,
    // the steel model tables.
    static readonly string[] SkipWords = { "Design", "Concrete Frame", "Steel Frame", "Shear Wall", "Composite", "Overwrites", "Preferences", "Element Strains", "Element Stresses", "Area Shells", "Joint Forces - Shells", "Joint Forces - Frame" };
    /// <summary>
    /// Every call overwrites _index-&lt;tag&gt;.txt, and CSVs with the same table key overwrite
    /// those of earlier passes in the same folder.
    /// </summary>
    static void ExportTables(cSapModel sap, string dir, System.Func<string, bool> only = null, string tag = "model", bool isSteel = false)
    {
        int cnt = 0;
        int nnL = 0; string[] lnames = null;
        // All patterns, cases and combinations are selected for display first, so result tables
        // cover every one of them; nnL is reused only as a count.
        if (sap.LoadPatterns.GetNameList(ref nnL, ref lnames) == 0 && lnames != null && lnames.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref lnames);
        string[] lcases = null;
        if (sap.LoadCases.GetNameList(ref nnL, ref lcases) == 0 && lcases != null && lcases.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref lcases);
        string[] rcombos = null;
        if (sap.RespCombo.GetNameList(ref nnL, ref rcombos) == 0 && rcombos != null && rcombos.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref rcombos);
        int nt = 0; string[] keys = null, imp = null; int[] tstat = null; bool[] isEmpty = null;
        sap.DatabaseTables.GetAllTables(ref nt, ref keys, ref imp, ref tstat, ref isEmpty);
        using (var idx = new StreamWriter(Path.Combine(dir, "_index-" + tag + ".txt"), false, new UTF8Encoding(false)))
        {
        for (int i = 0; i < nt; i++)
        {
            // Tables that ETABS reports as empty are never written or indexed.
            if (isEmpty[i]) continue;
            if (only != null) { if (!only(keys[i])) continue; }
            else if (SkipWords.Any(w => keys[i].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) && !keys[i].StartsWith("Concrete Frame Design Overwrites") && !keys[i].StartsWith("Concrete Column Overwrites") && !keys[i].StartsWith("Concrete Beam Overwrites") && !keys[i].StartsWith("Concrete Frame Design Preferences") && !keys[i].StartsWith("Concrete Frame Design Load Combination") && !keys[i].StartsWith("Design Load Combinations - Concrete Frame") && !(isSteel && EtabsDelta.Export.SteelSupport.KeepSteelModelTable(keys[i]))) continue;
            string file = Safe(keys[i]) + ".csv";
            string[] fields = new string[0];
            int ctr = 0;
            // ETABS writes the CSV file itself; the index line records return code, table key and
            // file name, separated by tabs.
            int r = sap.DatabaseTables.GetTableForDisplayCSVFile(keys[i], ref fields, "", ref ctr, Path.Combine(dir, file), ",");
            idx.WriteLine(r + "\t" + keys[i] + "\t" + file);
            if (r == 0) cnt++;
        }
        }
        // Counts only tables whose export returned 0.
        Say(tag + " tables " + cnt);
    }

    // Point springs per joint (uncoupled values, or the diagonal of the coupled matrix) to
    // Joint_Springs_API.csv; joints without springs are left out.
    static void ExportSprings(cSapModel sap, string dir)
    {
        int n = 0;
        string[] pts = null;
        sap.PointObj.GetNameList(ref n, ref pts);
        var sb = new StringBuilder("UniqueName,U1,U2,U3,R1,R2,R3,Coupled\r\n");
        int defV = 0;
        foreach (string p in pts ?? new string[0])
        {
            double[] k = null;
            bool coupled = false;
            // Coupled springs are read as a matrix, uncoupled ones as six values.
            sap.PointObj.IsSpringCoupled(p, ref coupled);
            if (coupled)
            {
                double[] kv = null;
                if (sap.PointObj.GetSpringCoupled(p, ref kv) != 0 || kv == null) continue;
                if (kv.All(x => x == 0)) continue;
                // diagonal terms of the 21-term upper triangle (U1,U2,U3,R1,R2,R3)
                k = new[] { kv[0], kv[6], kv[11], kv[15], kv[18], kv[20] };
            }
            else
            {
                if (sap.PointObj.GetSpring(p, ref k) != 0 || k == null) continue;
                // Joints whose spring values are all zero are left out.
                if (k.All(x => x == 0)) continue;
            }
            sb.Append(p + "," + string.Join(",", k.Select(F)) + "," + (coupled ? "Yes" : "No") + "\r\n");
            defV++;
        }
        // No file is written when no joint has a spring.
        if (defV > 0)
            File.WriteAllText(Path.Combine(dir, "Joint_Springs_API.csv"), sb.ToString());
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '_': "Element Forces - Beams"
    /// becomes "Element_Forces___Beams". Different keys can map to the same name.
    /// </summary>
    static string Safe(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        return sb.ToString();
    }

    // Returns the list of cases an export was produced for (linear static and response spectrum).
    static List<string> ExportResults(cSapModel sap, string dir)
    {
        var cases = new List<string>();
        int n = 0;
        string[] lc = null, combo = null;
        // Linear static cases first, then response spectrum cases; n is reused only as a count.
        sap.LoadCases.GetNameList(ref n, ref lc, eLoadCaseType.LinearStatic);
        sap.LoadCases.GetNameList(ref n, ref combo, eLoadCaseType.ResponseSpectrum);
        if (lc != null) cases.AddRange(lc);
        if (combo != null) cases.AddRange(combo);

        int m = 0;
        string[] pts = null;
        // Joint rows come from point elements, with global coordinates in metres.
        sap.PointElm.GetNameList(ref m, ref pts);
        var jb = new StringBuilder("elm,x,y,z\r\n");
        foreach (string p in pts)
        {
            double x = 0, y = 0, z = 0;
            sap.PointElm.GetCoordCartesian(p, ref x, ref y, ref z, "Global");
            jb.Append(p + "," + F(x) + "," + F(y) + "," + F(z) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "joints.csv"), jb.ToString());

        var db_ = new StringBuilder("case,elm,u1,u2,u3,r1,r2,r3\r\n");
        var rb_ = new StringBuilder("case,elm,f1,f2,f3,m1,m2,m3\r\n");
        var vb_ = new StringBuilder("case,frame,station,p,v2,v3,t,m2,m3\r\n");
        foreach (string cs in cases)
        {
            // Each case is selected alone for output. A case that cannot be selected is skipped
            // here but stays in the returned list and in the manifest.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            if (sap.Results.Setup.SetCaseSelectedForOutput(cs) != 0) continue;
            int np = 0;
            string[] obj = null, elm = null, load = null, stepType = null;
            double[] stepNum = null, U1 = null, U2 = null, U3 = null, R1 = null, R2 = null, R3 = null;
            // Displacements for group "All"; every returned row is written with the case name and
            // the element name.
            sap.Results.JointDispl("All", eItemTypeElm.GroupElm, ref np, ref obj, ref elm, ref load, ref stepType, ref stepNum, ref U1, ref U2, ref U3, ref R1, ref R2, ref R3);
            for (int i = 0; i < np; i++)
                db_.Append(cs + "," + elm[i] + "," + F(U1[i]) + "," + F(U2[i]) + "," + F(U3[i]) + "," + F(R1[i]) + "," + F(R2[i]) + "," + F(R3[i]) + "\r\n");
            sap.Results.JointReact("All", eItemTypeElm.GroupElm, ref np, ref obj, ref elm, ref load, ref stepType, ref stepNum, ref U1, ref U2, ref U3, ref R1, ref R2, ref R3);
            for (int i = 0; i < np; i++)
                rb_.Append(cs + "," + elm[i] + "," + F(U1[i]) + "," + F(U2[i]) + "," + F(U3[i]) + "," + F(R1[i]) + "," + F(R2[i]) + "," + F(R3[i]) + "\r\n");
            double[] objSta = null, elmSta = null, P = null, V2 = null, V3 = null, Tq = null, M2 = null, M3 = null;
            // Frame forces are written with the object name and object station, not the element
            // name and element station.
            sap.Results.FrameForce("All", eItemTypeElm.GroupElm, ref np, ref obj, ref objSta, ref elm, ref elmSta, ref load, ref stepType, ref stepNum, ref P, ref V2, ref V3, ref Tq, ref M2, ref M3);
            for (int i = 0; i < np; i++)
                vb_.Append(cs + "," + obj[i] + "," + F(objSta[i]) + "," + F(P[i]) + "," + F(V2[i]) + "," + F(V3[i]) + "," + F(Tq[i]) + "," + F(M2[i]) + "," + F(M3[i]) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "disp.csv"), db_.ToString());
        File.WriteAllText(Path.Combine(dir, "react.csv"), rb_.ToString());
        File.WriteAllText(Path.Combine(dir, "forces.csv"), vb_.ToString());

        int nf = 0;
        string[] frames = null;
        sap.FrameObj.GetNameList(ref nf, ref frames);
        // The auto flag is written as True or False; the lengths are in metres.
        var pb = new StringBuilder("frame,auto,l1,l2,rz\r\n");
        foreach (string fr in frames ?? new string[0])
        {
            bool auto = false; double l1 = 0, l2 = 0, rz = 0;
            sap.FrameObj.GetEndLengthOffset(fr, ref auto, ref l1, ref l2, ref rz);
            pb.Append(fr + "," + auto + "," + F(l1) + "," + F(l2) + "," + F(rz) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "offsets.csv"), pb.ToString());
        // Modal periods of the first modal case
        {
            string[] modal = null;
            sap.LoadCases.GetNameList(ref n, ref modal, eLoadCaseType.Modal);
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            if (modal != null && modal.Length > 0) sap.Results.Setup.SetCaseSelectedForOutput(modal[0]);
        }
        {
            int mn = 0;
            string[] mc = null, mplet = null;
            double[] step = null, per = null, freq = null, circ = null, eigen = null;
            sap.Results.ModalPeriod(ref mn, ref mc, ref mplet, ref step, ref per, ref freq, ref circ, ref eigen);
            // One period per line, with no header and no mode number, in the order ETABS returns
            // them.
            File.WriteAllLines(Path.Combine(dir, "periods.csv"), Enumerable.Range(0, mn).Select(i => F(per[i])));
        }
        // m is the number of point elements written to joints.csv.
        Say("results: " + cases.Count + " cases, " + m + " joints, " + nf + " frames");
        return cases;
    }
}
