/*
 * Works out a drawing's framing for model setup: level and basement counts, slab system, storey
 * heights and whether shear walls are drawn. DrawingPeek.ReadInfo first calls Read, which prefers
 * the checker verdict that DrawingCheckRunner.Cached returns and otherwise falls back to the
 * storey labels of a .dxf. For a .dxf only, ReadInfo then reads the file as group-code/value line
 * pairs, taking a BRAROVEL_META comment and entities in the ENTITIES section.
 * DrawingCheckRunner.RunAsync must have finished for the unchanged file before Read can use a
 * verdict, because Cached keys its rows on path and last-write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BraroVel.App;

namespace BraroVel.App.Services
{
    // Reads the framing a drawing already encodes: levels, basements, the
    // floor plate system, storey heights and whether shear walls are drawn.
    public static class DrawingPeek
    {
        /// <summary>
        /// Every field stays null when its source says nothing, so callers can tell "unknown" apart
        /// from a real zero or false.
        /// </summary>
        public class Info
        {
            public int? Levels, Basements;
            public string SlabSystem;    // value of the ETABS slab combo
            // The drawing's own heights turned into an ETABS story-height
            // line ("*=3.6;Story1=4"). null where the drawing says nothing.
            public string StoryHeights, BasementHeights;
            // Whether any shear wall is drawn on its dedicated layer.
            public bool? HasShearWall;
        }

        /// <summary>
        /// Any exception is swallowed, and the Info comes back holding whatever was filled in
        /// before the failure.
        /// </summary>
        public static Info ReadInfo(string path)
        {
            var r = new Info();
            try
            {
                // Read runs before the extension check, so a .dwg can still get levels and
                // basements from a cached verdict while everything else stays null.
                int? lv, bg; Read(path, out lv, out bg); r.Levels = lv; r.Basements = bg;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ||
                    !string.Equals(System.IO.Path.GetExtension(path), ".dxf",
                        StringComparison.OrdinalIgnoreCase))
                    return r;
                var L = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                string mSlab = null; double mStory = 0, mGround = 0, mBasement = 0;
                // -1 marks "no Walls key seen". int.TryParse sets 0 when it fails, so a malformed
                // Walls value counts as "no walls".
                int mWalls = -1;
                // A downloaded plan carries the answers of the site's own
                // questionnaire in a code-999 comment (BRAROVEL_META).
                for (int mi = 0; mi + 1 < L.Length; mi += 2)
                {
                    // DXF text alternates a group-code line with a value line, so the loop steps
                    // by two from index 0. Later metadata keys overwrite earlier ones, and a
                    // failed double parse leaves 0, which the 2.0 thresholds below ignore.
                    if (L[mi].Trim() != "999") continue;
                    string msg = L[mi + 1].Trim();
                    if (!msg.StartsWith("BRAROVEL_META|", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var part in msg.Split('|'))
                    {
                        // Skips pieces with no key, including the leading BRAROVEL_META marker
                        // itself.
                        var kv = part.IndexOf('='); if (kv <= 0) continue;
                        string key = part.Substring(0, kv).Trim(), val = part.Substring(kv + 1).Trim();
                        if (string.Equals(key, "SlabSystem", StringComparison.OrdinalIgnoreCase))
                            mSlab = MapSlabOption(val);
                        else if (string.Equals(key, "StoryH", StringComparison.OrdinalIgnoreCase))
                            double.TryParse(val, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out mStory);
                        else if (string.Equals(key, "GroundH", StringComparison.OrdinalIgnoreCase))
                            double.TryParse(val, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out mGround);
                        else if (string.Equals(key, "BasementH", StringComparison.OrdinalIgnoreCase))
                            double.TryParse(val, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out mBasement);
                        else if (string.Equals(key, "Walls", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(val, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out mWalls);
                    }
                }
                // One pass: plate layers -> system; storey TEXT label -> height.
                var layerCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // inEnt switches on at the ENTITIES section header and is never switched off
                // again.
                bool wall = false, inEnt = false;
                double elevStory = 0, elevGround = 0, elevBasement = 0;
                for (int i = 0; i + 1 < L.Length; i += 2)
                {
                    string c = L[i].Trim(), v = L[i + 1].Trim();
                    if (c == "2" && string.Equals(v, "ENTITIES", StringComparison.OrdinalIgnoreCase))
                    { inEnt = true; continue; }
                    if (!inEnt) continue;
                    if (c == "0" && (v == "POLYLINE" || v == "LWPOLYLINE" || v == "3DFACE" || v == "LINE"))
                    {
                        string layer = null;
                        // Scans only this entity's own pairs, up to the next code-0 line, and
                        // takes the first code-8 layer name, already upper-cased.
                        for (int j = i + 2; j + 1 < L.Length && L[j].Trim() != "0"; j += 2)
                            if (L[j].Trim() == "8") { layer = L[j + 1].Trim().ToUpperInvariant(); break; }
                        if (string.IsNullOrEmpty(layer)) continue;
                        // A single entity on the wall layer is enough to report a shear wall.
                        if (layer == "S-SHEARWALL") { wall = true; continue; }
                        if (!layer.StartsWith("S-SLAB-")) continue;
                        string sys = MapSlabLayer(layer);
                        if (sys == null) continue;
                        // For a system seen for the first time, TryGetValue leaves n at 0, so the
                        // count starts at 1.
                        int n; layerCount.TryGetValue(sys, out n);
                        layerCount[sys] = n + 1;
                        continue;
                    }
                    if (c == "0" && (v == "TEXT" || v == "MTEXT"))
                    {
                        string lyr = null, txt = null;
                        // If a code repeats, the last layer (8) and text (1) win. The text is kept
                        // untrimmed because Digits and Clean handle it.
                        for (int j = i + 2; j + 1 < L.Length && L[j].Trim() != "0"; j += 2)
                        {
                            string k = L[j].Trim();
                            if (k == "8") lyr = L[j + 1].Trim();
                            else if (k == "1") txt = L[j + 1];
                        }
                        if (txt == null || lyr == null) continue;
                        if (!lyr.Trim().ToUpperInvariant().StartsWith("S-STORY")) continue;
                        // ارتفاع=2.40 or H=4.25
                        var mH = Regex.Match(Digits(txt), @"(?:\bH|ارتفاع)\s*[=:]?\s*(\d+(?:[.,٫]\d+)?)",
                            RegexOptions.IgnoreCase);
                        if (!mH.Success) continue;
                        double h;
                        if (!double.TryParse(mH.Groups[1].Value.Replace(',', '.').Replace('٫', '.'),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out h)) continue;
                        // Heights outside 2 to 12 are dropped as not plausible storey heights.
                        if (h < 2 || h > 12) continue;
                        // Only the first basement height and the first typical-storey height are
                        // kept. A "STORY 1" label without "-" sets the ground height, and the last
                        // such label wins. Penthouse labels are never used.
                        if (BasementDepth(txt) > 0)
                        { if (elevBasement <= 0) elevBasement = h; }
                        else
                        {
                            // Clean strips the "H=..." part first, so a height like "H=1" cannot
                            // be read as "STORY 1".
                            var hk = Clean(txt);
                            if (Regex.IsMatch(hk, @"\bSTORY\s*1\b") && !hk.Contains("-"))
                                elevGround = h;
                            else if (!hk.Contains("PENTHOUSE") && !hk.Contains("خرپشته"))
                            { if (elevStory <= 0) elevStory = h; }
                        }
                    }
                }
                if (layerCount.Count > 0)
                {
                    // The system with the most slab entities wins. Because the test is strictly
                    // greater, a tie goes to the system enumerated first.
                    string best = null; int bestN = -1;
                    foreach (var kv in layerCount)
                        if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
                    r.SlabSystem = best;
                }
                else if (mSlab != null) r.SlabSystem = mSlab;
                // Once an ENTITIES section exists, the drawing's answer overrides the metadata,
                // even when no wall was found.
                if (inEnt) r.HasShearWall = wall;
                else if (mWalls >= 0) r.HasShearWall = mWalls > 0;
                // Metadata beats labels, and a ground label stands in when no typical height
                // exists. Example: StoryH=3.2 and a "STORY 1 H=4" label give "*=3.2;Story1=4".
                // With only that ground label, both values are 4, so the result is just "*=4".
                double normStory = mStory >= 2.0 ? mStory : elevStory >= 2.0 ? elevStory : elevGround;
                double normGround = mGround >= 2.0 ? mGround : elevGround;
                if (normStory >= 2.0)
                {
                    r.StoryHeights = string.Format(CultureInfo.InvariantCulture, "*={0:0.##}", normStory);
                    // Story1 is added only when it differs from the typical height by more than
                    // 0.05, and "0.##" keeps at most two decimals.
                    if (normGround >= 2.0 && Math.Abs(normGround - normStory) > 0.05)
                        r.StoryHeights += string.Format(CultureInfo.InvariantCulture, ";Story1={0:0.##}", normGround);
                }
                double basementH = mBasement >= 2.0 ? mBasement : elevBasement;
                // A basement height is reported only when Read found at least one basement.
                if (basementH >= 2.0 && (r.Basements ?? 0) > 0)
                    r.BasementHeights = string.Format(CultureInfo.InvariantCulture, "*={0:0.##}", basementH);
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Exact matches on the upper-cased layer; any other S-SLAB- layer returns null and is not
        /// counted. The Persian labels match those of MapSlabOption, so drawing layers and metadata
        /// yield the same vocabulary.
        /// </summary>
        private static string MapSlabLayer(string layer)
        {
            if (layer == "S-SLAB-TIRCHE-DOBL") return "تیرچه دوبل";
            if (layer == "S-SLAB-TIRCHE") return "تیرچه بلوک";
            if (layer == "S-SLAB-WAFFLE"
                || layer == "S-SLAB-WAFFLE-1WAY") return "وافل";
            if (layer == "S-SLAB-DAL") return "دال بتنی";
            return null;
        }

        // The same framing vocabulary arriving from the site's own code
        // (BRAROVEL_META SlabSystem, e.g. "joistDouble").
        private static string MapSlabOption(string code)
        {
            // Matching is case-insensitive because the code is lower-cased first, and unknown
            // codes give null so the metadata leaves SlabSystem unset.
            if (string.IsNullOrWhiteSpace(code)) return null;
            string c = code.Trim().ToLowerInvariant();
            if (c == "joistdouble") return "تیرچه دوبل";
            if (c == "joist") return "تیرچه بلوک";
            if (c == "waffle" || c == "waffle1way") return "وافل";
            if (c == "solid") return "دال بتنی";
            return null;
        }

        // Basements only (backwards-compatible entry point).
        public static int? Basements(string path)
        { int? l, b; Read(path, out l, out b); return b; }

        // Levels and basement floors, from the cached DrawingCheck verdict
        // when there is one, else from the storey labels of a .dxf.
        public static void Read(string path, out int? levels, out int? basements)
        {
            // Both outputs start as null, and any exception resets them to null.
            basements = levels = null;
            try
            {
                var rows = DrawingCheckRunner.Cached(path);
                // A cached verdict is used only when its first row does not start with "✖".
                if (rows != null && rows.Length > 0 && !rows[0].StartsWith("✖"))
                {
                    // Only the text before the first Arabic comma is parsed. Example: a head "5
                    // طبقه و بام" gives 5 + 1 = 6 levels, and without a "زیرزمین" count basements
                    // is 0.
                    var head = rows[0].Split('،')[0];
                    var m0 = Regex.Match(head, @"^\s*(\d+)\s*طبقه");
                    if (m0.Success)
                    {
                        levels = int.Parse(m0.Groups[1].Value, CultureInfo.InvariantCulture)
                                 + (head.Contains("بام") ? 1 : 0);   // the roof is level n+1
                        var m = Regex.Match(head, @"(\d+)\s*زیرزمین");
                        basements = m.Success
                            ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                        // A count of 0 levels becomes null. The method still returns, so the label
                        // fallback is skipped.
                        if (levels < 1) levels = null;
                        return;
                    }
                }
                // The label fallback only reads .dxf files; a .dwg without a cached verdict leaves
                // both outputs null.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ||
                    !string.Equals(System.IO.Path.GetExtension(path), ".dxf",
                        StringComparison.OrdinalIgnoreCase))
                    return;
                // Fallback: read the levels off the storey labels.
                var L = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                int sb = 0, sNum = 0; bool roof = false, any = false;
                for (int i = 0; i + 1 < L.Length; i += 2)
                {
                    // Unlike ReadInfo, this scan is not limited to the ENTITIES section.
                    if (L[i].Trim() != "0") continue;
                    string ent = L[i + 1].Trim();
                    if (ent != "TEXT" && ent != "MTEXT") continue;
                    string lyr = null, txt = null;
                    for (int j = i + 2; j + 1 < L.Length && L[j].Trim() != "0"; j += 2)
                    {
                        string k = L[j].Trim();
                        if (k == "8") lyr = L[j + 1].Trim();
                        else if (k == "1") txt = L[j + 1];
                    }
                    if (txt == null || lyr == null) continue;
                    string up = lyr.Trim().ToUpperInvariant();
                    if (!up.StartsWith("S-STORY")) continue;
                    any = true;
                    int bd = BasementDepth(txt);
                    // The deepest basement number seen becomes the basement count.
                    if (bd > 0) { sb = Math.Max(sb, bd); continue; }
                    string c = Clean(txt);
                    if (c.Contains("PENTHOUSE") || c.Contains("خرپشته")) continue;
                    // A roof label adds one level above the highest numbered storey rather than
                    // carrying a number of its own.
                    if (c.Contains("ROOF") || c.Contains("بام")) { roof = true; continue; }
                    // A storey label reports its own number; the highest one counts.
                    foreach (Match num in Regex.Matches(c, @"\d+"))
                    {
                        int n;
                        // Numbers of 100 or more are ignored. Example: labels STORY 1 to STORY 4
                        // plus ROOF give sNum 4, so levels is 5.
                        if (int.TryParse(num.Value, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out n) && n < 100)
                            sNum = Math.Max(sNum, n);
                    }
                }
                // A readable .dxf with no basement labels reports 0 basements, while levels stays
                // null unless some storey label gave a number or a roof.
                basements = sb;
                if (any && sNum + (roof ? 1 : 0) > 0)
                    levels = sNum + (roof ? 1 : 0);
            }
            catch { basements = levels = null; }
        }

        // The depth a basement storey label carries; 0 = not a basement label.
        public static int BasementDepth(string label)
        {
            // Keyword detection runs on the whole label, but numbers are read only after Clean
            // strips height text. So "BASEMENT H=3" gives depth 1, not 3.
            string up = Digits(label ?? "").ToUpperInvariant();
            if (!up.Contains("BASEMENT") && !up.Contains("زیرزمین")) return 0;
            up = Clean(label);
            // A basement label without a number counts as depth 1, and only numbers from 2 to 19
            // raise it. "BASEMENT 2" gives 2.
            int d = 1;
            foreach (Match num in Regex.Matches(up, @"\d+"))
            {
                int n;
                if (int.TryParse(num.Value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out n) && n > d && n < 20)
                    d = n;
            }
            return d;
        }

        /// <summary>
        /// Example: "story 2 ارتفاع=3/20" becomes "STORY 2 " after upper-casing and removal. The
        /// pattern also accepts "/" as a separator.
        /// </summary>
        static string Clean(string label)
        {
            // recorded heights are not storey names
            return Regex.Replace(Digits(label ?? "").ToUpperInvariant(),
                @"(?:\bH|ارتفاع)\s*[=:]?\s*\d+(?:[.,٫/]\d+)?", "");
        }

        // Persian/Arabic and fullwidth digits into Latin.
        static string Digits(string s)
        {
            var a = s.ToCharArray();
            for (int k = 0; k < a.Length; k++)
            {
                if (!char.IsDigit(a[k])) continue;
                if (a[k] >= '0' && a[k] <= '9') continue;
                // Any non-Latin decimal digit is replaced by its numeric value, so '۳' becomes
                // '3'. Non-digit characters are left untouched.
                a[k] = (char)('0' + char.GetNumericValue(a[k]));
            }
            return new string(a);
        }
    }

    // Runs the external drawing checker and caches its rows per drawing.
    public static class DrawingCheckRunner
    {
        /// <summary>
        /// Keyed case-insensitively by the path the caller passed, holding that file's UTC
        /// last-write time and the checker's rows. All access goes through a lock because RunAsync
        /// writes from a worker thread.
        /// </summary>
        static readonly Dictionary<string, Tuple<DateTime, string[]>> _cache =
            new Dictionary<string, Tuple<DateTime, string[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved once by Method, then reused for later calls.
        /// </summary>
        static MethodInfo _run;

        // Runs Control.dll's DrawingCheck.Run off the UI thread and caches
        // its rows keyed by path + last-write time. A .dwg is first put
        // through AutoCAD (accoreconsole) to become a temporary .dxf.
        public static Task<string[]> RunAsync(string path)
        {
            // Returns null, without caching anything, when the checker is missing, the file is
            // absent, conversion fails or the invocation throws.
            return Task.Run(() =>
            {
                try
                {
                    var run = Method();
                    if (run == null || string.IsNullOrEmpty(path) ||
                        !System.IO.File.Exists(path)) return null;
                    string dxf = path, temp = null;
                    if (string.Equals(System.IO.Path.GetExtension(path), ".dwg",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        dxf = DwgToDxf(path, out temp);
                        if (dxf == null) return null;
                    }
                    try
                    {
                        var rows = (string[])run.Invoke(null, new object[] { dxf });
                        // The cache entry is stored under the original path with that file's write
                        // time, even for a .dwg checked through a temporary .dxf, so Cached finds
                        // it by the path the user holds.
                        lock (_cache) _cache[path] =
                            Tuple.Create(System.IO.File.GetLastWriteTimeUtc(path), rows);
                        return rows;
                    }
                    finally
                    {
                        // The temporary conversion folder is deleted after the checker runs,
                        // whether it succeeded or failed.
                        if (temp != null) try { System.IO.Directory.Delete(temp, true); } catch { }
                    }
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Rows are returned only while the file's write time still matches the cached one. A
        /// changed or missing file yields null, but its stale entry stays in the dictionary.
        /// </summary>
        public static string[] Cached(string path)
        {
            try
            {
                Tuple<DateTime, string[]> hit;
                lock (_cache)
                {
                    if (string.IsNullOrEmpty(path) || !_cache.TryGetValue(path, out hit))
                        return null;
                }
                return System.IO.File.Exists(path) &&
                       System.IO.File.GetLastWriteTimeUtc(path) == hit.Item1
                    ? hit.Item2 : null;
            }
            catch { return null; }
        }

        // Control.dll is loaded by full path from the Automodel bundle in Plugins/
        static MethodInfo Method()
        {
            // Once found, the method is kept for the life of the process. A failed lookup is tried
            // again on the next call.
            if (_run != null) return _run;
            string dll = System.IO.Path.Combine(AppPaths.Plugins,
                "eldafen.automodel", "Control.dll");
            if (!System.IO.File.Exists(dll)) return null;
            // The two environment variables are set for the whole process before the assembly is
            // loaded.
            System.Environment.SetEnvironmentVariable("APP_BRAND_NAME",
                ETABS.Core.Services.AppBrand.ProductName);
            System.Environment.SetEnvironmentVariable("APP_BRAND_LOGO",
                ETABS.Core.Services.AppBrand.ProductLogo);
            // Loading from a byte array means the DLL file itself is not held open by the load.
            var t = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(dll))
                .GetType("DrawingCheck");
            _run = t == null ? null : t.GetMethod("Run",
                BindingFlags.Public | BindingFlags.Static);
            return _run;
        }

        // accoreconsole of the newest installed AutoCAD release.
        static string AccoreConsole()
        {
            // Checks the 64-bit Program Files path and the process's own Program Files, dropping
            // duplicates and empty values.
            foreach (string root in new[] {
                         Environment.GetEnvironmentVariable("ProgramW6432"),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }
                     .Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                string dir = Path.Combine(root, "Autodesk");
                if (!Directory.Exists(dir)) continue;
                // AutoCAD* folders are sorted descending by name, and the first one that contains
                // accoreconsole.exe is used.
                string exe = Directory.GetDirectories(dir, "AutoCAD*")
                    .OrderByDescending(x => x)
                    .Select(d => Path.Combine(d, "accoreconsole.exe"))
                    .FirstOrDefault(File.Exists);
                if (exe != null) return exe;
            }
            return null;
        }

        // One .scr is the whole dialogue: silence the FILEDIA popup, write the DXF, leave.
        static string DwgToDxf(string dwg, out string temp)
        {
            // temp is set before anything is created, so RunAsync can clean up even when
            // conversion returns null later.
            temp = null;
            string exe = AccoreConsole();
            if (exe == null) return null;
            // Each run gets its own folder named with eight hex characters of a new GUID, so
            // concurrent checks do not collide.
            temp = Path.Combine(ETABS.Core.Services.AppBrand.TempRoot, "drawing-check",
                Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(temp);
            string inDwg = Path.Combine(temp, "in.dwg"), outDxf = Path.Combine(temp, "out.dxf");
            // AutoCAD opens a copy named in.dwg, not the user's file.
            File.Copy(dwg, inDwg, true);
            string scr = Path.Combine(temp, "s.scr");
            // Each command ends with CRLF, and the output path is quoted to survive spaces.
            File.WriteAllText(scr, "_.FILEDIA 0\r\n_.SAVEAS DXF 16 \""
                                   + outDxf + "\"\r\n_.QUIT Y\r\n");
            var psi = new System.Diagnostics.ProcessStartInfo(exe,
                "/i \"" + inDwg + "\" /s \"" + scr + "\" /l en-US")
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true,
              WorkingDirectory = temp };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // drain the streams so a chatty load cannot wedge the WaitForExit
                p.OutputDataReceived += (s, e) => { };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // an uncooperative DWG should not hang forever
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return null; }
            }
            // Success is judged only by whether out.dxf exists, not by the exit code.
            return File.Exists(outDxf) ? outDxf : null;
        }
    }
}
