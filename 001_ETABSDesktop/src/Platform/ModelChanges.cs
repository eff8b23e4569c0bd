/*
 * Detects what changed between two analysis runs by reading the text export kept next to a model
 * file and comparing two snapshots of it. ModelSignature.Read tokenizes the export into section
 * fingerprints, per-member assignments, seismic and load-case factors, and the load-combination
 * text; Compare turns two signatures into counts on a ModelChanges. ModelChanges merges such
 * counts, judges through IsLocal whether a change is small, and renders them as localized text.
 * PauseRequest and PackStepOutcome only hold values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Platform
{
    public class ModelChanges
    {
        public int Dims, Stiffness, Rebar, Stirrups, Areas;
        public double LoadShift; // بزرگ\u200cترین نسبتِ جابه\u200cجاییِ بار
        /// <summary>
        /// Unknown marks a comparison that couldn't be made, such as a missing snapshot, and counts
        /// as one dimension change.
        /// </summary>
        public bool LoadsMoved, Unknown;

        /// <summary>
        /// Dims 2, Stiffness 1 and Unknown give 4.
        /// </summary>
        public int DimsLike { get { return Dims + Stiffness + (Unknown ? 1 : 0); } }

        public bool Any
        {
            get
            {
                // LoadShift and Areas don't count here; Compare only raises Areas together with
                // Dims or Stiffness.
                return DimsLike > 0 || Rebar > 0 || Stirrups > 0 || LoadsMoved;
            }
        }

        /// <summary>
        /// آیا این تغییرات موضعی\u200cاند یا نه.
        /// </summary>
        public bool IsLocal(int members, double threshold)
        {
            // False when members isn't positive or nothing changed. Otherwise local needs no
            // unknown comparison, no moved loads, a shift at most threshold, no area changes, and
            // at most members changed frames: Dims 3 and Stiffness 2 pass with members 5,
            // Stiffness 3 doesn't.
            if (members <= 0 || !Any) return false;
            return Unknown == false
                && LoadsMoved == false
                && LoadShift <= threshold
                && Areas == 0
                && (Dims + Stiffness) <= members;
        }

        public void Merge(ModelChanges o)
        {
            // Counts add, LoadShift keeps the larger value and flags combine by OR; null changes
            // nothing.
            if (o == null) return;
            Dims += o.Dims;
            Stiffness += o.Stiffness;
            Rebar += o.Rebar;
            Stirrups += o.Stirrups;
            Areas += o.Areas;
            if (o.LoadShift > LoadShift) LoadShift = o.LoadShift;
            LoadsMoved = LoadsMoved || o.LoadsMoved;
            Unknown = Unknown || o.Unknown;
        }

        public string Describe(double threshold)
        {
            var parts = new List<string>();
            if (Unknown) parts.Add(Lang.T("pack.round.unknown"));
            if (Dims > 0) parts.Add(string.Format(Lang.T("pack.round.dims"), Dims));
            if (Stiffness > 0) parts.Add(string.Format(Lang.T("pack.round.stiff"), Stiffness));
            if (Rebar > 0) parts.Add(string.Format(Lang.T("pack.round.rebar"), Rebar));
            if (Stirrups > 0) parts.Add(string.Format(Lang.T("pack.round.ties"), Stirrups));
            // Shifts under 0.0001 are omitted; otherwise shown as a percent with one decimal, so
            // 0.125 becomes 12.5. Areas and LoadsMoved aren't described.
            if (LoadShift > 0.0001) parts.Add(string.Format(Lang.T("pack.round.loadshift"), (LoadShift * 100).ToString("0.#")));
            return parts.Count > 0 ? string.Join("، ", parts) : Lang.T("pack.round.none");
        }
    }

    public class ModelSignature
    {
        /// <summary>
        /// Property name to its dimension, longitudinal-bar and tie fingerprints.
        /// </summary>
        private readonly Dictionary<string, Sec> _secs = new Dictionary<string, Sec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assignment key to the assigned section name; the key is L or A, a colon, then the next
        /// two tokens joined by '|'.
        /// </summary>
        private readonly Dictionary<string, string> _section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same key to every other assignment token, concatenated across repeated lines.
        /// </summary>
        private readonly Dictionary<string, string> _other = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Seismic coefficients under "C:" plus name, scale factors under "SF:" plus case and
        /// acceleration value.
        /// </summary>
        private readonly Dictionary<string, double> _loads = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private string _combos = "";
        /// <summary>
        /// Load cases named on combination lines; Compare ignores loads outside this set when it
        /// isn't empty.
        /// </summary>
        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private class Sec { public string Dims = "", Long = "", Ties = ""; }

        private Sec Get(string name)
        {
            // Creates entries on demand, so each section keyword fills only its own part.
            Sec s; if (!_secs.TryGetValue(name, out s)) _secs[name] = s = new Sec(); return s;
        }

        private Sec Find(string name)
        {
            Sec s;
            // An undefined name yields a Sec whose Dims is '?' plus the name, which differs from
            // every defined fingerprint and equals another undefined one of the same name.
            return (name != null && _secs.TryGetValue(name, out s)) ? s : new Sec { Dims = "?" + name };
        }

        /// <summary>
        /// از روی فایلِ .$et می\u200cخواند.
        /// </summary>
        public static ModelSignature Read(string edb)
        {
            try
            {
                // Null, which Compare treats as unknown, comes from a missing model or export, a
                // stale export, or any read error.
                if (string.IsNullOrWhiteSpace(edb) || System.IO.File.Exists(edb) == false) return null;
                var et = System.IO.Path.ChangeExtension(edb, ".$et");
                if (System.IO.File.Exists(et) == false) return null;
                // The export must be no more than two minutes older than the model: written one
                // minute before it is accepted, three minutes before is not.
                if (System.IO.File.GetLastWriteTimeUtc(et) < System.IO.File.GetLastWriteTimeUtc(edb).AddMinutes(-2)) return null;
                var sig = new ModelSignature();
                var combos = new System.Text.StringBuilder();
                string section = "";
                foreach (string raw in System.IO.File.ReadLines(et))
                {
                    // Lines starting with "$ " are headers naming the current section; combination
                    // lines are recognised by it.
                    if (raw.StartsWith("$ ")) { section = raw.Substring(2).Trim(); continue; }
                    var line = raw.Trim();
                    if (line.Length == 0) continue;
                    var t = Tokens(line);
                    if (t.Count < 2) continue;

                    if (t[0] == "FRAMESECTION")
                    {
                        // SHAPE و MATERIAL و ابعاد = سختی.
                        var s = sig.Get(t[1]);
                        s.Dims = Pick(t, "MATERIAL", "SHAPE", "D", "B", "TF", "TW", "T3", "T2");
                    }
                    else if (t[0] == "CONCRETESECTION")
                    {
                        var s = sig.Get(t[1]);
                        // Bar properties split into a longitudinal and a tie fingerprint so
                        // Compare can count rebar and stirrup changes separately.
                        s.Long = Pick(t, "TYPE", "PATTERN", "DESIGNCHECK", "COVER", "LONGBARAREA", "CORNERBARAREA", "LONGBARMATERIAL", "COVERTOP", "COVERBOTTOM", "ATI", "ABI", "ATJ", "ABJ");
                        s.Ties = Pick(t, "CONFINEBARAREA", "CONFINEBARSPACING", "NUMCONFINEBARS3", "NUMCONFINEBARS2", "TRANSREINF");
                    }
                    else if (t[0] == "SHELLPROP")
                    {
                        var s = sig.Get(t[1]);
                        s.Dims = Pick(t, "MATERIAL", "WALLTHICKNESS", "SLABTHICKNESS", "PROPTYPE", "MODELINGTYPE");
                    }
                    else if ((t[0] == "LINEASSIGN" || t[0] == "AREAASSIGN") && t.Count >= 3)
                    {
                        // The first character of the keyword gives the prefix, so tokens
                        // LINEASSIGN B1 S3 give "L:B1|S3".
                        var key = t[0][0] + ":" + t[1] + "|" + t[2];
                        var rest = new System.Text.StringBuilder();
                        for (int k = 3; k < t.Count; k++)
                        {
                            // The SECTION value goes to _section and is left out of the remaining
                            // text.
                            if (t[k] == "SECTION" && k + 1 < t.Count) { sig._section[key] = t[k + 1]; k++; continue; }
                            rest.Append(t[k]).Append(' ');
                        }
                        string prev; sig._other[key] = (sig._other.TryGetValue(key, out prev) ? prev : "") + rest;
                    }
                    else if (t[0] == "SEISMIC")
                    {
                        Num(sig._loads, "C:" + t[1], t, "SHEARCOEFF");
                    }
                    else if (t[0] == "LOADCASE" && t.Contains("ACCEL"))
                    {
                        // The acceleration value is part of the key, so a changed value appears as
                        // a new key rather than as a shift.
                        Num(sig._loads, "SF:" + t[1] + ":" + Pick(t, "ACCEL"), t, "SF");
                    }
                    else if (section.StartsWith("LOAD COMBINATIONS"))
                    {
                        combos.AppendLine(line);
                        int li = t.IndexOf("LOADCASE");
                        // Only the first LOADCASE on a COMBO line is recorded as used.
                        if (t[0] == "COMBO" && li > 0 && li + 1 < t.Count) sig._used.Add(t[li + 1]);
                    }
                }
                sig._combos = combos.ToString();
                return sig;
            }
            catch { return null; }
        }

        public static ModelChanges Compare(ModelSignature a, ModelSignature b)
        {
            var c = new ModelChanges();
            // a is the baseline, b the new run; a missing snapshot gives Unknown and nothing else.
            if (a == null || b == null) { c.Unknown = true; return c; }

            // Walks b's assignments only; each member counts once, by priority: dimensions, else
            // longitudinal bars, else ties.
            foreach (var kv in b._section)
            {
                bool area = kv.Key.StartsWith("A:");
                string name;
                if (!a._section.TryGetValue(kv.Key, out name))
                {
                    // یال/صفحه\u200cای که در حلِ مبنا نبود
                    c.Dims++; if (area) c.Areas++; continue;
                }
                var sa = a.Find(name);
                var sb = b.Find(kv.Value);
                if (sa.Dims != sb.Dims) { c.Dims++; if (area) c.Areas++; }
                else if (sa.Long != sb.Long) c.Rebar++;
                else if (sa.Ties != sb.Ties) c.Stirrups++;
            }
            // Other assignment text counts as a stiffness change only for keys present in both
            // snapshots.
            foreach (var kv in b._other) { string prev; if (a._other.TryGetValue(kv.Key, out prev) && prev != kv.Value) { c.Stiffness++; if (kv.Key.StartsWith("A:")) c.Areas++; } }

            foreach (var kv in b._loads)
            {
                // Keys missing from either snapshot are skipped; the case name is the part after
                // the first colon.
                double old; if (!a._loads.TryGetValue(kv.Key, out old)) continue;
                string name = kv.Key.Split(':')[1];
                if (b._used.Count > 0 && b._used.Contains(name) == false) continue; // در هیچ ترکیبی نیست
                // Relative change with a 1e-9 floor on the divisor: 0.10 to 0.12 gives 0.2.
                double scale = Math.Max(Math.Abs(old), 1e-9);
                var s = Math.Abs(kv.Value - old) / scale;
                if (s > c.LoadShift) c.LoadShift = s;
            }
            // Any text difference in the combination block forces a shift of at least 1.0, i.e.
            // 100%.
            if ((a._combos) != (b._combos)) c.LoadShift = Math.Max(c.LoadShift, 1.0);
            return c;
        }

        private static void Num(Dictionary<string, double> d, string key, List<string> t, string field)
        {
            double v;
            // The key is stored only when the field parses as an invariant-culture number,
            // otherwise it stays absent.
            if (double.TryParse(Pick(t, field), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) d[key] = v;
        }

        /// <summary>مقادیرِ کلیدهای خواسته را از یک خطِ توکن\u200cشده برمی\u200cگرداند.</summary>
        private static string Pick(List<string> t, params string[] keys)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var k in keys)
            {
                int i = t.IndexOf(k);
                // One key returns the raw following token; several build "KEY=value;" pairs in key
                // order. Only a key's first occurrence counts, and a key that is the last token is
                // skipped.
                if (i >= 0 && i + 1 < t.Count) sb.Append(keys.Length == 1 ? t[i + 1] : (k + "=" + t[i + 1] + ";"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on whitespace, keeping a double-quoted run as one token without the quotes; an
        /// unclosed quote runs to the end, so FRAMESECTION "C 40" MATERIAL X gives four tokens.
        /// </summary>
        private static List<string> Tokens(string line)
        {
            var r = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (line[i] == '"')
                {
                    int e = line.IndexOf('"', i + 1);
                    if (e < 0) e = line.Length;
                    r.Add(line.Substring(i + 1, e - i - 1));
                    i = e + 1;
                    continue;
                }
                int s = i;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                r.Add(line.Substring(s, i - s));
            }
            return r;
        }
    }

    public class PauseRequest
    {
        public const string Marker = "⏸PAUSE ";
        public string Kind { get; set; }
        public double RhoX { get; set; }
        public double RhoY { get; set; }
        public string Seen { get; set; }
        public string Reply { get; set; }
        public string Model { get; set; }
        public string ModelPath { get; set; }
        public int Piers { get; set; }
        public int Attempt { get; set; }
        public bool SaveAndClose { get; set; }
    }

    /// <summary>
    /// یک قدمِ زنجیرهٔ کامل.
    /// </summary>
    public class PackStepOutcome
    {
        public string ControlId { get; set; }
        public string Title { get; set; }
        public bool Superseded { get; set; }
        public bool Ran { get; set; }
        public bool Passed { get; set; }
        /// <summary>
        /// Computed from Result on every read rather than stored.
        /// </summary>
        public bool NotApplicable { get { return PluginRunResult.IsNotApplicable(Result); } }
        public string Summary { get; set; }
        public PluginRunResult Result { get; set; }
    }
}
