/*
 * Compares two E2K text models of a structure, an optional original and a final one, and emits a
 * JSON batch that lists only what was added or changed. It can also wrap that batch in an
 * encrypted ".ep16" package. ParseModel turns each file into dictionaries keyed by name or by
 * label@story, BuildBatchFromE2k diffs the new model against the old one, and BuildJson serializes
 * the collected changes. GenerateFromE2k handles one pair of files, while GenerateBundleEp16 packs
 * several batches into one bundle. WriteEncryptedPackage gzips the JSON and AES-encrypts it behind
 * a magic header and the IV. Items that exist only in the old model are never emitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ETABS.Core.Services
{
    /// <summary>
    /// Stateless entry points. Every call parses its inputs afresh and shares nothing between calls
    /// except the two constants near the end of the class.
    /// </summary>
    public static class Etabs16DiffExporter
    {
        /// <summary>
        /// Builds one batch per usable spec and joins them into a single "bundleVersion": 2
        /// document with an "entries" array of {title, batch} objects. The whole document is then
        /// written as one encrypted package. The returned list has one summary per spec that was
        /// not skipped, in input order.
        /// </summary>
        public static List<Summary> GenerateBundleEp16(List<BundleEntrySpec> specs, string outputEp16Path)
        {
            // An empty spec list is rejected up front. Specs that are individually unusable are
            // skipped later rather than thrown on.
            if (specs == null || specs.Count == 0) throw new ArgumentException("specs");
            if (string.IsNullOrWhiteSpace(outputEp16Path)) throw new ArgumentNullException("outputEp16Path");

            var results = new List<Summary>();
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"bundleVersion\": 2,\n");
            sb.Append("  \"entries\": [\n");

            bool first = true;
            foreach (var s in specs)
            {
                // Null specs, and specs whose final file is blank or missing, are silently
                // skipped. This pre-check keeps BuildBatchFromE2k from throwing
                // FileNotFoundException for them. If every spec is skipped, the package still gets
                // written with an empty entries array.
                if (s == null || string.IsNullOrWhiteSpace(s.FinalV21E2kPath) || !File.Exists(s.FinalV21E2kPath))
                    continue;

                string batchJson;
                // An original path that is missing or empty is allowed. In that case everything
                // used in the final model counts as new.
                var sum = BuildBatchFromE2k(s.OriginalE2kPath, s.FinalV21E2kPath, s.SaveAsV16EdbPath, out batchJson);
                // Every summary points at the same bundle file, because all entries end up inside
                // it.
                sum.OutputJsonPath = outputEp16Path;
                results.Add(sum);

                // The separator goes before every entry except the first, so the array never has a
                // trailing comma. For three entries the output is e0 ",\n" e1 ",\n" e2.
                if (!first) sb.Append(",\n");
                first = false;
                // batchJson is already a complete JSON object from BuildJson, so it is spliced in
                // raw. Only the title is escaped, and a null title becomes "".
                sb.Append("    {\"title\": " + J(s.Title ?? "") + ", \"batch\": " + batchJson + "}");
            }

            sb.Append("\n  ]\n}\n");

            // GetDirectoryName returns empty for a bare file name. The check then skips directory
            // creation, and the file lands in the current directory.
            string dir = Path.GetDirectoryName(outputEp16Path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            WriteEncryptedPackage(outputEp16Path, sb.ToString());
            return results;
        }

        /// <summary>
        /// Single-pair variant. The output format is chosen by the file extension: ".ep16", in any
        /// case, gets the encrypted package, and anything else gets plain JSON.
        /// </summary>
        public static Summary GenerateFromE2k(string originalE2kPath, string finalV21E2kPath, string outputJsonPath, string saveAsV16EdbPath = null)
        {
            // The final-file checks happen inside BuildBatchFromE2k, so a bad output path fails
            // first, before any parsing.
            if (string.IsNullOrWhiteSpace(outputJsonPath)) throw new ArgumentNullException("outputJsonPath");

            string json;
            var sum = BuildBatchFromE2k(originalE2kPath, finalV21E2kPath, saveAsV16EdbPath, out json);
            sum.OutputJsonPath = outputJsonPath;

            string dir = Path.GetDirectoryName(outputJsonPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            if (outputJsonPath.EndsWith(".ep16", StringComparison.OrdinalIgnoreCase))
            {
                WriteEncryptedPackage(outputJsonPath, json);
            }
            else
            {
                // Writes UTF-8 without a byte order mark, the same encoding WriteEncryptedPackage
                // uses before it compresses.
                File.WriteAllText(outputJsonPath, json, new UTF8Encoding(false));
            }

            return sum;
        }

        /// <summary>
        /// Core diff. Both models are parsed, each category in the new model is compared against
        /// the old one, and changed items go into per-category lists that become the JSON batch.
        /// Seismic and spectrum differences are not turned into commands; they are only recorded as
        /// human-readable notes. The summary counts match the list sizes exactly.
        /// </summary>
        private static Summary BuildBatchFromE2k(string originalE2kPath, string finalV21E2kPath, string saveAsV16EdbPath, out string json)
        {
            if (string.IsNullOrWhiteSpace(finalV21E2kPath)) throw new ArgumentNullException("finalV21E2kPath");
            if (!File.Exists(finalV21E2kPath)) throw new FileNotFoundException("فایل نهایی پیدا نشد.", finalV21E2kPath);

            // When no original file is usable, an empty ParsedModel stands in. Every TryGetValue
            // below then fails, so each qualifying item is treated as new.
            var oldM = (!string.IsNullOrWhiteSpace(originalE2kPath) && File.Exists(originalE2kPath))
                ? ParseModel(originalE2kPath)
                : new ParsedModel();
            var newM = ParseModel(finalV21E2kPath);
            var sum = new Summary();

            var rects = new List<RectSec>();
            var walls = new List<ShellSec>();
            var slabs = new List<ShellSec>();
            var frameSecs = new List<FrameAssign>();
            var frameMods = new List<FrameAssign>();
            var areaSecs = new List<AreaAssign>();
            var frameLoads = new List<FrameLoadDef>();
            var areaLoads = new List<AreaLoadDef>();
            var combos = new List<ComboDef>();

            // Collects the section names that the final model actually assigns to frames.
            // Definitions that nothing references are filtered out below. The set ignores case,
            // like the dictionaries.
            var usedFrameSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in newM.FrameAssigns)
                if (!string.IsNullOrEmpty(kv.Value.Section)) usedFrameSections.Add(kv.Value.Section);

            var usedAreaSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in newM.AreaAssigns)
                if (!string.IsNullOrEmpty(kv.Value.Section)) usedAreaSections.Add(kv.Value.Section);

            // A rectangular section is emitted only when some frame uses it and it is new or its
            // geometry changed. SameGeometry looks only at material, depth and width, so a section
            // whose rebar data alone changed is not re-emitted.
            foreach (var kv in newM.RectSections)
            {
                if (!usedFrameSections.Contains(kv.Key)) continue;
                RectSec old;
                if (!oldM.RectSections.TryGetValue(kv.Key, out old) || !old.SameGeometry(kv.Value))
                    rects.Add(kv.Value);
            }

            // Wall and slab definitions are filtered by the same area-section usage set. A name
            // defined as both a wall and a slab could therefore pass both filters.
            foreach (var kv in newM.WallSections)
            {
                if (!usedAreaSections.Contains(kv.Key)) continue;
                ShellSec old;
                if (!oldM.WallSections.TryGetValue(kv.Key, out old) || !old.SameAs(kv.Value))
                    walls.Add(kv.Value);
            }

            foreach (var kv in newM.SlabSections)
            {
                if (!usedAreaSections.Contains(kv.Key)) continue;
                ShellSec old;
                if (!oldM.SlabSections.TryGetValue(kv.Key, out old) || !old.SameAs(kv.Value))
                    slabs.Add(kv.Value);
            }

            // A frame assignment missing from the old model contributes its section if it has one,
            // and its modifiers if any PROPMOD line was seen. For an existing frame, each part is
            // emitted only if it differs. The same FrameAssign object can land in both lists.
            foreach (var kv in newM.FrameAssigns)
            {
                FrameAssign old;
                if (!oldM.FrameAssigns.TryGetValue(kv.Key, out old))
                {
                    if (!string.IsNullOrEmpty(kv.Value.Section)) frameSecs.Add(kv.Value);
                    if (kv.Value.HasModifiers) frameMods.Add(kv.Value);
                    continue;
                }
                // A section that has been cleared in the new model, meaning empty, is not emitted.
                // A change that only differs in letter case is not treated as a change either.
                if (!string.IsNullOrEmpty(kv.Value.Section) && !string.Equals(old.Section, kv.Value.Section, StringComparison.OrdinalIgnoreCase))
                    frameSecs.Add(kv.Value);
                // Modifiers are compared only when the new line declared any. Example: old I33 at
                // 1 and new I33 at 0.7 differ by more than 1e-6, so the frame is emitted with all
                // eight values.
                if (kv.Value.HasModifiers && !SameModifiers(old.Modifiers, kv.Value.Modifiers))
                    frameMods.Add(kv.Value);
            }

            foreach (var kv in newM.AreaAssigns)
            {
                AreaAssign old;
                // The section test nests under the lookup test, so an area whose new section is
                // empty is skipped in both the new and the changed case.
                if (!oldM.AreaAssigns.TryGetValue(kv.Key, out old) || !string.Equals(old.Section, kv.Value.Section, StringComparison.OrdinalIgnoreCase))
                    if (!string.IsNullOrEmpty(kv.Value.Section)) areaSecs.Add(kv.Value);
            }

            foreach (var kv in newM.FrameLoads)
            {
                FrameLoadDef old;
                // Loads are keyed by label@story|pattern. A value change larger than 1e-5 re-emits
                // the load; for example, 2.5 versus 2.50001 is treated as unchanged.
                if (!oldM.FrameLoads.TryGetValue(kv.Key, out old) || Math.Abs(old.Val - kv.Value.Val) > 1e-5)
                    frameLoads.Add(kv.Value);
            }

            foreach (var kv in newM.AreaLoads)
            {
                AreaLoadDef old;
                if (!oldM.AreaLoads.TryGetValue(kv.Key, out old) || Math.Abs(old.Val - kv.Value.Val) > 1e-5)
                    areaLoads.Add(kv.Value);
            }

            // New combos are flagged Replace=false and changed ones Replace=true. The flag is
            // written onto the new model's own ComboDef object, which BuildJson then reads.
            // Identical combos are dropped.
            foreach (var kv in newM.Combos)
            {
                ComboDef old;
                if (!oldM.Combos.TryGetValue(kv.Key, out old))
                {
                    kv.Value.Replace = false;
                    combos.Add(kv.Value);
                }
                else if (!old.SameAs(kv.Value))
                {
                    kv.Value.Replace = true;
                    combos.Add(kv.Value);
                }
            }

            // Changed or new user-coefficient seismic loads are only reported as notes with C, K
            // and the optional direction. G6 formatting prints 0.1234567 as 0.123457.
            foreach (var kv in newM.SeismicCoeffs)
            {
                SeismicDef old;
                if (!oldM.SeismicCoeffs.TryGetValue(kv.Key, out old) || !old.SameAs(kv.Value))
                {
                    sum.ManualNotes.Add("ضریب زلزله " + kv.Key + " (User Coefficient): C = " + kv.Value.ShearCoefficient.ToString("G6", CultureInfo.InvariantCulture) + 
                        ", K = " + kv.Value.HeightExponent.ToString("G6", CultureInfo.InvariantCulture) + 
                        (string.IsNullOrEmpty(kv.Value.Dir) ? "" : " (Dir: " + kv.Value.Dir + ")"));
                }
            }

            // Spectrum scale entries are compared by their preformatted "Function=..., SF=..."
            // strings, so any difference in the function name or in the G6-rounded factor produces
            // a note.
            foreach (var kv in newM.SpectrumScales)
            {
                string old;
                if (!oldM.SpectrumScales.TryGetValue(kv.Key, out old) || !string.Equals(old, kv.Value, StringComparison.OrdinalIgnoreCase))
                {
                    sum.ManualNotes.Add("ضریب مقیاس تحلیل طیفی " + kv.Key + ": " + kv.Value);
                }
            }

            // designCodeSet stays null, and setDesignCode is left out of the JSON, unless the new
            // model names a code that differs from the old one.
            string designCodeSet = null;
            if (!string.IsNullOrEmpty(newM.ConcreteDesignCode))
            {
                // Any code containing "318-19" is rewritten to "ACI 318-14" before the comparison.
                // For example, a new "ACI 318-19" against an old "ACI 318-14" yields no change,
                // while against an old "ACI 318-08" it yields "ACI 318-14".
                string targetDc = newM.ConcreteDesignCode.IndexOf("318-19", StringComparison.OrdinalIgnoreCase) >= 0 ? "ACI 318-14" : newM.ConcreteDesignCode;
                if (!string.Equals(oldM.ConcreteDesignCode, targetDc, StringComparison.OrdinalIgnoreCase))
                    designCodeSet = targetDc;
            }

            // These counts equal the list sizes and so match the array lengths in the JSON. For
            // sections they count definitions that are either new or changed.
            sum.NewRectSections = rects.Count;
            sum.NewWallSections = walls.Count;
            sum.NewSlabSections = slabs.Count;
            sum.ChangedFrameSections = frameSecs.Count;
            sum.ChangedFrameModifiers = frameMods.Count;
            sum.ChangedAreaSections = areaSecs.Count;
            sum.ChangedFrameLoads = frameLoads.Count;
            sum.ChangedAreaLoads = areaLoads.Count;
            sum.ChangedCombos = combos.Count;

            // The units always come from the final model. Manual notes are passed by reference, so
            // the JSON and the summary hold the same note list.
            json = BuildJson(newM.Units, saveAsV16EdbPath, designCodeSet, rects, walls, slabs, frameSecs, frameMods, areaSecs, frameLoads, areaLoads, combos, sum.ManualNotes);
            return sum;
        }

        /// <summary>
        /// Package layout: 4 magic bytes, then the 16-byte AES IV, then the AES-256-CBC/PKCS7
        /// ciphertext of the gzip-compressed UTF-8 JSON. A reader must strip the magic and IV in
        /// that order, decrypt, and then gunzip. A null input is stored as an empty string.
        /// </summary>
        public static void WriteEncryptedPackage(string outputPath, string plainJson)
        {
            byte[] utf8 = new UTF8Encoding(false).GetBytes(plainJson ?? "");
            byte[] gzipBytes;
            using (var gzMs = new MemoryStream())
            {
                // leaveOpen is true, so disposing the GZipStream flushes the gzip footer without
                // closing gzMs. ToArray therefore must run after that disposal, or the compressed
                // data would be truncated.
                using (var gz = new GZipStream(gzMs, CompressionMode.Compress, true))
                    gz.Write(utf8, 0, utf8.Length);
                gzipBytes = gzMs.ToArray();
            }

            byte[] keyBytes;
            using (var sha = SHA256.Create())
            {
                // The key is the SHA-256 hash of the constant's UTF-8 bytes. Its 32 bytes match
                // the 256-bit key size set below, and any reader must derive the key the same way.
                keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(DecryptionKeyString));
            }

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keyBytes;
                // A fresh random IV is generated per file and stored in clear right after the
                // magic bytes, so two packages of the same JSON produce different bytes.
                aes.GenerateIV();

                // FileMode.Create truncates any existing file, and FileShare.None blocks other
                // readers while it is being written.
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(Ep16Magic, 0, Ep16Magic.Length);
                    fs.Write(aes.IV, 0, aes.IV.Length);
                    using (var es = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        es.Write(gzipBytes, 0, gzipBytes.Length);
                        // FlushFinalBlock writes the last padded block. Disposing the CryptoStream
                        // afterwards also closes fs.
                        es.FlushFinalBlock();
                    }
                }
            }
        }

        /// <summary>
        /// Single pass over trimmed lines. Each recognized keyword fills one dictionary, and the
        /// line then stops with continue. Later lines for the same key overwrite or extend earlier
        /// ones, so order in the file matters: a CONCRETESECTION line is honored only if its
        /// FRAMESECTION came earlier.
        /// </summary>
        private static ParsedModel ParseModel(string path)
        {
            var m = new ParsedModel();
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Blank lines and lines starting with '$' are skipped before any keyword test.
                if (line[0] == '$') continue;

                if (line.StartsWith("UNITS ", StringComparison.OrdinalIgnoreCase))
                {
                    var q = QuotedStrings(line);
                    // The first three quoted values are joined with underscores. For example,
                    // UNITS "KN" "M" "C" gives "KN_M_C". With fewer than three quoted values the
                    // units stay unchanged.
                    if (q.Count >= 3)
                        m.Units = q[0] + "_" + q[1] + "_" + q[2];
                    continue;
                }

                if (line.StartsWith("FRAMESECTION ", StringComparison.OrdinalIgnoreCase))
                {
                    string name = FirstQuoted(line);
                    string shape = GetQuotedValue(line, "SHAPE");
                    // Only "Concrete Rectangular" shapes are kept, and only when the name is
                    // non-empty, D and B are positive and a material is present. Other shapes are
                    // ignored entirely.
                    if (!string.IsNullOrEmpty(name) && string.Equals(shape, "Concrete Rectangular", StringComparison.OrdinalIgnoreCase))
                    {
                        double d = GetDouble(line, "D", 0);
                        double b = GetDouble(line, "B", 0);
                        string mat = GetQuotedValue(line, "MATERIAL");
                        if (d > 0 && b > 0 && !string.IsNullOrEmpty(mat))
                        {
                            m.RectSections[name] = new RectSec { Name = name, Material = mat, Depth = d, Width = b };
                        }
                    }
                    continue;
                }

                // The lookup returns the RectSec instance already stored, so setting its fields
                // here updates the dictionary entry directly.
                if (line.StartsWith("CONCRETESECTION ", StringComparison.OrdinalIgnoreCase))
                {
                    string name = FirstQuoted(line);
                    RectSec sec;
                    if (!string.IsNullOrEmpty(name) && m.RectSections.TryGetValue(name, out sec))
                    {
                        string type = GetQuotedValue(line, "TYPE");
                        string longMat = GetQuotedValue(line, "LONGBARMATERIAL");
                        string confMat = GetQuotedValue(line, "CONFINEBARMATERIAL");
                        
                        if (string.Equals(type, "Beam", StringComparison.OrdinalIgnoreCase))
                        {
                            sec.IsBeam = true;
                            sec.LongMat = longMat;
                            sec.ConfMat = confMat;
                            sec.CoverTop = GetDouble(line, "COVERTOP", 40);
                            sec.CoverBot = GetDouble(line, "COVERBOT", 40);
                        }
                        else if (string.Equals(type, "Column", StringComparison.OrdinalIgnoreCase))
                        {
                            sec.IsColumn = true;
                            sec.LongMat = longMat;
                            sec.ConfMat = confMat;
                            sec.Cover = GetDouble(line, "COVER", 40);
                            sec.TieSpacing = GetDouble(line, "CONFINEBARSPACING", 150);
                            // Tie counts are read as doubles and truncated, so NUMCONFINEBARS2 3.9
                            // becomes 3. Missing keys fall back to the defaults shown.
                            sec.NumTie2 = (int)GetDouble(line, "NUMCONFINEBARS2", 2);
                            sec.NumTie3 = (int)GetDouble(line, "NUMCONFINEBARS3", 2);
                            sec.ToBeDesigned = string.Equals(GetQuotedValue(line, "DESIGNCHECK"), "DESIGN", StringComparison.OrdinalIgnoreCase);
                            // A pattern like "R-4-3" splits into NumR3=4 and NumR2=3. If either
                            // part is not an integer, the defaults of 3 and 3 remain.
                            string pattern = GetQuotedValue(line, "PATTERN");
                            if (!string.IsNullOrEmpty(pattern) && pattern.StartsWith("R-", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = pattern.Split('-');
                                if (parts.Length >= 3 && int.TryParse(parts[1], out int r3) && int.TryParse(parts[2], out int r2))
                                {
                                    sec.NumR3 = r3;
                                    sec.NumR2 = r2;
                                }
                            }
                        }
                    }
                    continue;
                }

                // A SHELLPROP with a thickness of zero or less, or with no material, is dropped.
                // Types other than Wall or Slab are ignored.
                if (line.StartsWith("SHELLPROP ", StringComparison.OrdinalIgnoreCase))
                {
                    string name = FirstQuoted(line);
                    string type = GetQuotedValue(line, "PROPTYPE");
                    string mat = GetQuotedValue(line, "MATERIAL");
                    // ShellThick is true only for the exact MODELINGTYPE "ShellThick", ignoring
                    // case; any other value or a missing key gives false.
                    bool shellThick = string.Equals(GetQuotedValue(line, "MODELINGTYPE"), "ShellThick", StringComparison.OrdinalIgnoreCase);
                    if (string.Equals(type, "Wall", StringComparison.OrdinalIgnoreCase))
                    {
                        double t = GetDouble(line, "WALLTHICKNESS", 0);
                        if (t > 0 && !string.IsNullOrEmpty(mat))
                        {
                            m.WallSections[name] = new ShellSec { Name = name, Material = mat, Thickness = t, ShellThick = shellThick };
                        }
                    }
                    else if (string.Equals(type, "Slab", StringComparison.OrdinalIgnoreCase))
                    {
                        double t = GetDouble(line, "SLABTHICKNESS", 0);
                        if (t > 0 && !string.IsNullOrEmpty(mat))
                        {
                            m.SlabSections[name] = new ShellSec { Name = name, Material = mat, Thickness = t, ShellThick = shellThick };
                        }
                    }
                    continue;
                }

                // Several LINEASSIGN lines for the same label and story merge into one entry. A
                // later line can set the section or the modifiers without erasing what an earlier
                // line set.
                if (line.StartsWith("LINEASSIGN ", StringComparison.OrdinalIgnoreCase))
                {
                    var q = QuotedStrings(line);
                    if (q.Count >= 2)
                    {
                        string key = q[0] + "@" + q[1];
                        FrameAssign asg;
                        if (!m.FrameAssigns.TryGetValue(key, out asg))
                        {
                            asg = new FrameAssign { Label = q[0], Story = q[1] };
                            m.FrameAssigns[key] = asg;
                        }
                        string sec = GetQuotedValue(line, "SECTION");
                        if (!string.IsNullOrEmpty(sec)) asg.Section = sec;
                        // Each modifier keeps its previous value when its key is absent. The \b
                        // and \s+ in GetDouble stop "PROPMODA" from matching "PROPMODA2".
                        if (line.IndexOf("PROPMOD", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            asg.HasModifiers = true;
                            asg.Modifiers[0] = GetDouble(line, "PROPMODA", asg.Modifiers[0]);
                            asg.Modifiers[1] = GetDouble(line, "PROPMODA2", asg.Modifiers[1]);
                            asg.Modifiers[2] = GetDouble(line, "PROPMODA3", asg.Modifiers[2]);
                            asg.Modifiers[3] = GetDouble(line, "PROPMODT", asg.Modifiers[3]);
                            asg.Modifiers[4] = GetDouble(line, "PROPMODI22", asg.Modifiers[4]);
                            asg.Modifiers[5] = GetDouble(line, "PROPMODI33", asg.Modifiers[5]);
                            asg.Modifiers[6] = GetDouble(line, "PROPMODM", asg.Modifiers[6]);
                            asg.Modifiers[7] = GetDouble(line, "PROPMODW", asg.Modifiers[7]);
                        }
                    }
                    continue;
                }

                if (line.StartsWith("AREAASSIGN ", StringComparison.OrdinalIgnoreCase))
                {
                    var q = QuotedStrings(line);
                    if (q.Count >= 2)
                    {
                        string key = q[0] + "@" + q[1];
                        AreaAssign asg;
                        if (!m.AreaAssigns.TryGetValue(key, out asg))
                        {
                            asg = new AreaAssign { Label = q[0], Story = q[1] };
                            m.AreaAssigns[key] = asg;
                        }
                        string sec = GetQuotedValue(line, "SECTION");
                        if (!string.IsNullOrEmpty(sec)) asg.Section = sec;
                    }
                    continue;
                }

                // Only uniform line loads with TYPE "UNIFF" are read. FVAL defaults to NaN so that
                // a missing value can be told apart from a real 0 and the line skipped.
                if (line.StartsWith("LINELOAD ", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GetQuotedValue(line, "TYPE"), "UNIFF", StringComparison.OrdinalIgnoreCase))
                {
                    var q = QuotedStrings(line);
                    string lc = GetQuotedValue(line, "LC");
                    double val = GetDouble(line, "FVAL", Double.NaN);
                    if (q.Count >= 2 && !string.IsNullOrEmpty(lc) && !Double.IsNaN(val))
                    {
                        // When a label, story and pattern repeat, the later line replaces the
                        // earlier load rather than adding to it.
                        string key = q[0] + "@" + q[1] + "|" + lc;
                        m.FrameLoads[key] = new FrameLoadDef { Label = q[0], Story = q[1], LoadPattern = lc, Val = val };
                    }
                    continue;
                }

                // The shell-load counterpart uses TYPE "UNIF". It uses the same key scheme and the
                // same last-one-wins rule.
                if (line.StartsWith("SHELLLOAD ", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GetQuotedValue(line, "TYPE"), "UNIF", StringComparison.OrdinalIgnoreCase))
                {
                    var q = QuotedStrings(line);
                    string lc = GetQuotedValue(line, "LC");
                    double val = GetDouble(line, "FVAL", Double.NaN);
                    if (q.Count >= 2 && !string.IsNullOrEmpty(lc) && !Double.IsNaN(val))
                    {
                        string key = q[0] + "@" + q[1] + "|" + lc;
                        m.AreaLoads[key] = new AreaLoadDef { Label = q[0], Story = q[1], LoadPattern = lc, Val = val };
                    }
                    continue;
                }

                // COMBO lines accumulate, so each line for a name adds its cases in file order.
                // Case order matters, because ComboDef.SameAs compares cases position by position.
                if (line.StartsWith("COMBO ", StringComparison.OrdinalIgnoreCase))
                {
                    string name = FirstQuoted(line);
                    if (!string.IsNullOrEmpty(name))
                    {
                        ComboDef combo;
                        if (!m.Combos.TryGetValue(name, out combo))
                        {
                            combo = new ComboDef { Name = name };
                            m.Combos[name] = combo;
                        }
                        string t = GetQuotedValue(line, "TYPE");
                        if (!string.IsNullOrEmpty(t)) combo.Type = MapComboType(t);

                        string lcName = GetQuotedValue(line, "LOADCASE");
                        if (!string.IsNullOrEmpty(lcName))
                        {
                            // SF defaults to 1.0. A line carrying both LOADCASE and LOADCOMBO adds
                            // two items with the same factor.
                            combo.Cases.Add(new ComboItem { Name = lcName, ScaleFactor = GetDouble(line, "SF", 1.0), IsCombo = false });
                        }
                        string comboName = GetQuotedValue(line, "LOADCOMBO");
                        if (!string.IsNullOrEmpty(comboName))
                        {
                            combo.Cases.Add(new ComboItem { Name = comboName, ScaleFactor = GetDouble(line, "SF", 1.0), IsCombo = true });
                        }
                    }
                    continue;
                }

                // Only seismic lines containing "User Coefficient" are read. SHEARCOEFF defaults
                // to 0 and HEIGHTEXPONENT to 1.
                if (line.StartsWith("SEISMIC ", StringComparison.OrdinalIgnoreCase) &&
                    line.IndexOf("User Coefficient", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string name = FirstQuoted(line);
                    if (!string.IsNullOrEmpty(name))
                    {
                        m.SeismicCoeffs[name] = new SeismicDef {
                            Dir = GetQuotedValue(line, "DIR"),
                            ShearCoefficient = GetDouble(line, "SHEARCOEFF", 0.0),
                            HeightExponent = GetDouble(line, "HEIGHTEXPONENT", 1.0)
                        };
                    }
                    continue;
                }

                // The "SF" test is a plain substring search that ignores case, so it also matches
                // words containing "sf". The real filter is the parsed factor, which must be
                // positive, plus a non-empty FUNCTION.
                if (line.StartsWith("LOADCASE ", StringComparison.OrdinalIgnoreCase) &&
                    line.IndexOf("FUNCTION", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    line.IndexOf("SF", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string name = FirstQuoted(line);
                    string func = GetQuotedValue(line, "FUNCTION");
                    double sf = GetDouble(line, "SF", 0.0);
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(func) && sf > 0)
                    {
                        m.SpectrumScales[name] = "Function=" + func + ", SF=" + sf.ToString("G6", CultureInfo.InvariantCulture);
                    }
                    continue;
                }

                // The last CONCRETEPREFERENCE line with a non-empty CODE wins.
                if (line.StartsWith("CONCRETEPREFERENCE ", StringComparison.OrdinalIgnoreCase))
                {
                    string dc = GetQuotedValue(line, "CODE");
                    if (!string.IsNullOrEmpty(dc))
                    {
                        m.ConcreteDesignCode = dc;
                    }
                    continue;
                }
            }
            return m;
        }

        /// <summary>
        /// Maps combo type text to the integer written as "type" in the JSON. Any other text, or a
        /// COMBO with no TYPE at all, yields 0.
        /// </summary>
        private static int MapComboType(string t)
        {
            if (string.Equals(t, "Envelope", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(t, "ABS", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(t, "SRSS", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(t, "Range Add", StringComparison.OrdinalIgnoreCase)) return 4;
            return 0;
        }

        /// <summary>
        /// Compares exactly eight slots with a tolerance of 1e-6. Both arrays come from
        /// FrameAssign, which always allocates eight.
        /// </summary>
        private static bool SameModifiers(double[] a, double[] b)
        {
            for (int i = 0; i < 8; i++)
                if (Math.Abs(a[i] - b[i]) > 1e-6) return false;
            return true;
        }

        /// <summary>
        /// Returns every double-quoted substring in order, without quotes. Escaped quotes are not
        /// handled, so a quote always ends the value.
        /// </summary>
        private static List<string> QuotedStrings(string line)
        {
            var list = new List<string>();
            foreach (Match m in Regex.Matches(line, "\"([^\"]*)\""))
                list.Add(m.Groups[1].Value);
            return list;
        }

        /// <summary>
        /// Returns null rather than empty when the line has no quoted value. Callers test with
        /// IsNullOrEmpty, which treats both cases the same.
        /// </summary>
        private static string FirstQuoted(string line)
        {
            Match m = Regex.Match(line, "\"([^\"]*)\"");
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }

        private static string GetQuotedValue(string line, string key)
        {
            // Matches KEY, then whitespace, then a quoted value, ignoring case. The leading \b
            // stops "LC" from matching inside a longer word that ends in LC. Only the first
            // occurrence counts.
            Match m = Regex.Match(line, @"\b" + Regex.Escape(key) + @"\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }

        private static double GetDouble(string line, string key, double fallback)
        {
            // The number pattern accepts forms like -1.5, .25 and 3e-4. A key whose value cannot
            // be parsed falls back to the default instead of throwing.
            Match m = Regex.Match(line, @"\b" + Regex.Escape(key) + @"\s+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)", RegexOptions.IgnoreCase);
            double v;
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return fallback;
        }

        /// <summary>
        /// Emits the batch by hand, one array per category. Every array is written even when empty,
        /// and commas are placed by checking i + 1 &lt; Count. manualNotes is last and has no
        /// trailing comma, so the object stays valid JSON.
        /// </summary>
        private static string BuildJson(
            string units, string saveAs, string designCode,
            List<RectSec> rects,
            List<ShellSec> walls,
            List<ShellSec> slabs,
            List<FrameAssign> frameSecs,
            List<FrameAssign> frameMods,
            List<AreaAssign> areaSecs,
            List<FrameLoadDef> frameLoads,
            List<AreaLoadDef> areaLoads,
            List<ComboDef> combos,
            List<string> manualNotes)
        {
            var sb = new StringBuilder(8192);
            sb.AppendLine("{");
            sb.AppendLine("  \"dryRun\": false,");
            sb.AppendLine("  \"unlock\": true,");
            // "save" is true only when no save-as path is given. Otherwise "saveAs" carries the
            // path.
            sb.AppendLine("  \"save\": " + (string.IsNullOrEmpty(saveAs) ? "true" : "false") + ",");
            if (!string.IsNullOrEmpty(saveAs))
                sb.AppendLine("  \"saveAs\": " + J(saveAs) + ",");
            if (!string.IsNullOrEmpty(units))
                sb.AppendLine("  \"units\": " + J(units) + ",");
            if (!string.IsNullOrEmpty(designCode))
                sb.AppendLine("  \"setDesignCode\": " + J(designCode) + ",");

            // Section definitions
            sb.AppendLine("  \"defineRectSections\": [");
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                sb.Append("    { \"name\": " + J(r.Name) + ", \"material\": " + J(r.Material) + ", \"depth\": " + N(r.Depth) + ", \"width\": " + N(r.Width));
                // A section flagged as a beam gets beamRebar. Defaults fill in missing bar
                // materials, and the four corner areas are fixed at 0.
                if (r.IsBeam)
                {
                    sb.Append(", \"beamRebar\": { \"longBarMat\": " + J(r.LongMat ?? "AIII") + 
                              ", \"confineBarMat\": " + J(r.ConfMat ?? "AII") + 
                              ", \"coverTop\": " + N(r.CoverTop) + 
                              ", \"coverBot\": " + N(r.CoverBot) + 
                              ", \"topLeftArea\": 0, \"topRightArea\": 0, \"botLeftArea\": 0, \"botRightArea\": 0 }");
                }
                else if (r.IsColumn)
                {
                    // A column gets columnRebar with a fixed pattern, confinement type and bar
                    // sizes. Counts, cover, spacing and the design flag come from the parsed
                    // CONCRETESECTION or from the RectSec defaults.
                    sb.Append(", \"columnRebar\": { \"longBarMat\": " + J(r.LongMat ?? "AIII") + 
                              ", \"confineBarMat\": " + J(r.ConfMat ?? "AII") + 
                              ", \"pattern\": 1, \"confineType\": 1" +
                              ", \"cover\": " + N(r.Cover) + 
                              ", \"numberCBars\": 0, \"numberR3Bars\": " + r.NumR3 + 
                              ", \"numberR2Bars\": " + r.NumR2 + 
                              ", \"rebarSize\": \"20\", \"tieSize\": \"10\"" +
                              ", \"tieSpacing\": " + N(r.TieSpacing) + 
                              ", \"number2DirTieBars\": " + r.NumTie2 + 
                              ", \"number3DirTieBars\": " + r.NumTie3 + 
                              ", \"toBeDesigned\": " + (r.ToBeDesigned ? "true" : "false") + " }");
                }
                // The closing brace always follows, whether or not a rebar block was appended, so
                // sections with neither flag still produce a complete object.
                sb.AppendLine(" }" + (i + 1 < rects.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"defineWallSections\": [");
            for (int i = 0; i < walls.Count; i++)
            {
                var w = walls[i];
                sb.AppendLine("    { \"name\": " + J(w.Name) + ", \"material\": " + J(w.Material) + ", \"thickness\": " + N(w.Thickness) + ", \"shellThick\": " + (w.ShellThick ? "true" : "false") + " }" + (i + 1 < walls.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"defineSlabSections\": [");
            for (int i = 0; i < slabs.Count; i++)
            {
                var s = slabs[i];
                sb.AppendLine("    { \"name\": " + J(s.Name) + ", \"material\": " + J(s.Material) + ", \"thickness\": " + N(s.Thickness) + ", \"shellThick\": " + (s.ShellThick ? "true" : "false") + " }" + (i + 1 < slabs.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            // Assigns
            sb.AppendLine("  \"setFrameSections\": [");
            for (int i = 0; i < frameSecs.Count; i++)
            {
                var a = frameSecs[i];
                sb.AppendLine("    { \"label\": " + J(a.Label) + ", \"story\": " + J(a.Story) + ", \"section\": " + J(a.Section) + " }" + (i + 1 < frameSecs.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"setFrameModifiers\": [");
            for (int i = 0; i < frameMods.Count; i++)
            {
                var a = frameMods[i];
                sb.Append("    { \"label\": " + J(a.Label) + ", \"story\": " + J(a.Story) + ", \"modifiers\": [");
                // All eight modifiers are written in the same order in which ParseModel filled
                // them.
                for (int k = 0; k < 8; k++)
                {
                    sb.Append((k > 0 ? ", " : "") + N(a.Modifiers[k]));
                }
                sb.AppendLine("] }" + (i + 1 < frameMods.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"setAreaSections\": [");
            for (int i = 0; i < areaSecs.Count; i++)
            {
                var a = areaSecs[i];
                sb.AppendLine("    { \"label\": " + J(a.Label) + ", \"story\": " + J(a.Story) + ", \"section\": " + J(a.Section) + " }" + (i + 1 < areaSecs.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            // Loads
            sb.AppendLine("  \"setFrameLoads\": [");
            for (int i = 0; i < frameLoads.Count; i++)
            {
                var l = frameLoads[i];
                // A frame load is written with fixed type, direction and distance fields, and with
                // val1 equal to val2. replace is always true.
                sb.AppendLine("    { \"label\": " + J(l.Label) + ", \"story\": " + J(l.Story) + ", \"loadPattern\": " + J(l.LoadPattern) + ", \"myType\": 1, \"dir\": 10, \"dist1\": 0, \"dist2\": 1, \"val1\": " + N(l.Val) + ", \"val2\": " + N(l.Val) + ", \"replace\": true }" + (i + 1 < frameLoads.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"setAreaLoads\": [");
            for (int i = 0; i < areaLoads.Count; i++)
            {
                var l = areaLoads[i];
                // An area load is written with a fixed dir of 6 and replace set to true.
                sb.AppendLine("    { \"label\": " + J(l.Label) + ", \"story\": " + J(l.Story) + ", \"loadPattern\": " + J(l.LoadPattern) + ", \"dir\": 6, \"value\": " + N(l.Val) + ", \"replace\": true }" + (i + 1 < areaLoads.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            // Combos
            sb.AppendLine("  \"addCombos\": [");
            for (int i = 0; i < combos.Count; i++)
            {
                var c = combos[i];
                // type is the integer from MapComboType. replace comes from the flag set in
                // BuildBatchFromE2k.
                sb.Append("    { \"name\": " + J(c.Name) + ", \"type\": " + c.Type + ", \"replace\": " + (c.Replace ? "true" : "false") + ", \"cases\": [");
                for (int k = 0; k < c.Cases.Count; k++)
                {
                    var item = c.Cases[k];
                    sb.Append((k > 0 ? ", " : "") + "{ \"name\": " + J(item.Name) + ", \"sf\": " + N(item.ScaleFactor) + ", \"isCombo\": " + (item.IsCombo ? "true" : "false") + " }");
                }
                sb.AppendLine("] }" + (i + 1 < combos.Count ? "," : ""));
            }
            sb.AppendLine("  ],");

            // Notes
            sb.AppendLine("  \"manualNotes\": [");
            for (int i = 0; i < manualNotes.Count; i++)
            {
                sb.AppendLine("    " + J(manualNotes[i]) + (i + 1 < manualNotes.Count ? "," : ""));
            }
            sb.AppendLine("  ]");

            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Quotes a string for JSON, turning null into the literal null. Example: a"b\c becomes
        /// "a\"b\\c". Only backslash, quote, CR and LF are escaped.
        /// </summary>
        private static string J(string s)
        {
            if (s == null) return "null";
            // The backslash is replaced first. Otherwise the backslashes added for quotes would
            // themselves be doubled.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// G9 with the invariant culture always uses a dot as the separator and keeps up to nine
        /// significant digits. For example, 0.35 prints as 0.35 and 1e-7 as 1E-07.
        /// </summary>
        private static string N(double v) { return v.ToString("G9", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The first four bytes of every package; readers use them to recognize the format before
        /// reading the IV.
        /// </summary>
        private static readonly byte[] Ep16Magic = new byte[] { (byte)'E', (byte)'P', (byte)'1', (byte)'6' };
        /// <summary>
        /// Its UTF-8 text is hashed to derive the package key, so writers and readers must use the
        /// identical string.
        /// </summary>
        private const string DecryptionKeyString = "PACKAGE_KEY_PLACEHOLDER";

        #region Data Structures

        /// <summary>
        /// Per-batch counts and notes returned to callers. The counts come from the diff lists, not
        /// from the models.
        /// </summary>
        public sealed class Summary
        {
            public string OutputJsonPath { get; set; }
            public int NewRectSections { get; set; }
            public int NewWallSections { get; set; }
            public int NewSlabSections { get; set; }
            public int ChangedFrameSections { get; set; }
            public int ChangedFrameModifiers { get; set; }
            public int ChangedAreaSections { get; set; }
            public int ChangedFrameLoads { get; set; }
            public int ChangedAreaLoads { get; set; }
            public int ChangedCombos { get; set; }
            /// <summary>
            /// Created in the constructor and settable only inside the class, so the list is never
            /// null. BuildBatchFromE2k appends notes to it.
            /// </summary>
            public List<string> ManualNotes { get; private set; }
            public Summary() { ManualNotes = new List<string>(); }
        }

        /// <summary>
        /// One bundle entry. Only the final path is required; specs without an existing final file
        /// are skipped.
        /// </summary>
        public sealed class BundleEntrySpec
        {
            public string Title { get; set; }
            public string OriginalE2kPath { get; set; }
            public string FinalV21E2kPath { get; set; }
            public string SaveAsV16EdbPath { get; set; }
        }

        /// <summary>
        /// Everything ParseModel extracts from one file. All dictionaries ignore case, so names
        /// differing only in letter case collide and the later one wins.
        /// </summary>
        private sealed class ParsedModel
        {
            public string Units;
            public string ConcreteDesignCode;
            public readonly Dictionary<string, RectSec> RectSections = new Dictionary<string, RectSec>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, ShellSec> WallSections = new Dictionary<string, ShellSec>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, ShellSec> SlabSections = new Dictionary<string, ShellSec>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Assignments are keyed as label@story, and loads as label@story|pattern. The key text
            /// is built in ParseModel.
            /// </summary>
            public readonly Dictionary<string, FrameAssign> FrameAssigns = new Dictionary<string, FrameAssign>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, AreaAssign> AreaAssigns = new Dictionary<string, AreaAssign>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, FrameLoadDef> FrameLoads = new Dictionary<string, FrameLoadDef>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, AreaLoadDef> AreaLoads = new Dictionary<string, AreaLoadDef>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, ComboDef> Combos = new Dictionary<string, ComboDef>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, SeismicDef> SeismicCoeffs = new Dictionary<string, SeismicDef>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> SpectrumScales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A concrete rectangular frame section, optionally enriched by a following CONCRETESECTION
        /// line. IsBeam and IsColumn come from its TYPE.
        /// </summary>
        private sealed class RectSec
        {
            public string Name, Material;
            public string LongMat, ConfMat;
            public double Depth, Width;
            public double Cover, CoverTop, CoverBot;
            public double TieSpacing;
            public bool IsBeam, IsColumn;
            /// <summary>
            /// Material is compared ignoring case, and depth and width within 1e-4. Rebar fields
            /// are not compared.
            /// </summary>
            public bool SameGeometry(RectSec o) { return string.Equals(Material, o.Material, StringComparison.OrdinalIgnoreCase) && Math.Abs(Depth - o.Depth) < 1e-4 && Math.Abs(Width - o.Width) < 1e-4; }
            /// <summary>
            /// Defaults used when a column line omits a pattern or tie counts; beams do not use
            /// them.
            /// </summary>
            public int NumR3 = 3, NumR2 = 3, NumTie2 = 2, NumTie3 = 2;
            public bool ToBeDesigned = true;
        }

        /// <summary>
        /// A wall or slab property. SameAs compares material, thickness within 1e-4, and the
        /// modeling flag.
        /// </summary>
        private sealed class ShellSec
        {
            public string Name, Material;
            public double Thickness;
            public bool ShellThick;
            public bool SameAs(ShellSec o) { return string.Equals(Material, o.Material, StringComparison.OrdinalIgnoreCase) && Math.Abs(Thickness - o.Thickness) < 1e-4 && ShellThick == o.ShellThick; }
        }

        private sealed class FrameAssign
        {
            public string Label, Story, Section;
            public bool HasModifiers;
            /// <summary>
            /// Eight factors that all start at 1. The readonly array reference stays fixed while
            /// its slots are overwritten by PROPMOD keys.
            /// </summary>
            public readonly double[] Modifiers = new double[] { 1,1,1,1,1,1,1,1 };
        }

        private sealed class AreaAssign
        {
            public string Label, Story, Section;
        }

        private sealed class FrameLoadDef { public string Label, Story, LoadPattern; public double Val; }
        private sealed class AreaLoadDef { public string Label, Story, LoadPattern; public double Val; }

        /// <summary>
        /// A load combination. Cases keep file order, and Replace is set only during diffing.
        /// </summary>
        private sealed class ComboDef
        {
            public string Name;
            public int Type;
            public bool Replace;
            public readonly List<ComboItem> Cases = new List<ComboItem>();
            /// <summary>
            /// Equal only when the type and the case count match and each position has the same
            /// name ignoring case, the same kind, and a factor within 1e-5. Reordered cases count
            /// as a change.
            /// </summary>
            public bool SameAs(ComboDef o)
            {
                if (Type != o.Type || Cases.Count != o.Cases.Count) return false;
                for (int i = 0; i < Cases.Count; i++)
                {
                    if (!string.Equals(Cases[i].Name, o.Cases[i].Name, StringComparison.OrdinalIgnoreCase) ||
                        Cases[i].IsCombo != o.Cases[i].IsCombo || Math.Abs(Cases[i].ScaleFactor - o.Cases[i].ScaleFactor) > 1e-5)
                        return false;
                }
                return true;
            }
        }

        private sealed class ComboItem { public string Name; public double ScaleFactor; public bool IsCombo; }

        /// <summary>
        /// A user-coefficient seismic load. SameAs requires C and K within 1e-6 and the same
        /// direction text, ignoring case; two null directions count as equal.
        /// </summary>
        private sealed class SeismicDef
        {
            public string Dir;
            public double ShearCoefficient, HeightExponent;
            public bool SameAs(SeismicDef o) { return Math.Abs(ShearCoefficient - o.ShearCoefficient) < 1e-6 && Math.Abs(HeightExponent - o.HeightExponent) < 1e-6 && string.Equals(Dir, o.Dir, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion
    }
}
