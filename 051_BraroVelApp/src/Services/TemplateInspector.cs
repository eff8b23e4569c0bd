/*
 * Checks whether an ETABS model can serve as a template and returns a Report holding either a
 * Problem message or Usable, a Headline and Notes. Inspect reads only the first 64 bytes of the
 * model to check the ETABS header and its major version against CodeProfile.Current.EtabsMajor. It
 * then looks for the companion text file with the .$et extension. Without that file the model is
 * accepted without any counts. With it, Parse walks the lines section by section, gathering
 * materials, rectangular concrete sections, slab kinds, load patterns, combinations and
 * connectivity counts, and builds the user-facing text. Both usable paths end in Overrides, which
 * appends the same closing notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BraroVel.App.Services
{
    /// <summary>
    /// یک مدلِ ایتبسیِ دیگر را که به‌جایِ قالبِ همراهِ برنامه داده شده
    /// وارسی می‌کند و می‌گوید قابلِ استفاده هست یا نه و چه کم دارد.
    ///
    /// فقط چیزهایی را می‌خواند که می‌شناسد. اندازه‌ها را با تبدیلِ یکه
    /// (ForceToN و LengthToMm) به N و mm می‌برد. پس فایلی که با cm یا
    /// kgf نوشته شده هم درست گزارش می‌شود.
    /// </summary>
    public static class TemplateInspector
    {
        /// <summary>
        /// Each failure sets Problem and returns at once with Usable left false. Usable becomes
        /// true only on the no-text-file path or inside Parse.
        /// </summary>
        public static Report Inspect(string edb)
        {
            Report r = new Report();
            // A null path goes to the not-found branch instead of reaching the FileStream.
            if (!File.Exists(edb ?? "")) { r.Problem = "فایل پیدا نشد."; return r; }

            string head;
            try
            {
                // FileShare.ReadWrite lets the header be read even while another process has the
                // model open for writing.
                byte[] b = new byte[64];
                int n;
                using (FileStream f = new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    n = f.Read(b, 0, b.Length);
                // A file shorter than 64 bytes decodes only the n bytes actually read.
                head = Encoding.ASCII.GetString(b, 0, n);
            }
            catch (Exception ex) { r.Problem = "فایل خوانده نشد: " + ex.Message; return r; }

            if (!head.StartsWith("ETABS", StringComparison.OrdinalIgnoreCase))
            {
                // A SAFE header gets its own wording, but it is rejected just like any other
                // non-ETABS header.
                r.Problem = "این فایل مدلِ ایتبس نیست" + (head.StartsWith("SAFE", StringComparison.OrdinalIgnoreCase) ? " (فایلِ SAFE است)." : ".");
                return r;
            }

            // The pattern takes two digits, a dot, and one or two more digits, with no digit or
            // dot before and no digit after. For example, "19.1" yields 19. "119.1" does not
            // match, because the lookbehind rejects the leading digit.
            Match mv = Regex.Match(head, @"(?<![\d.])(\d{2})\.\d{1,2}(?![\d])");
            // With no match the version is 0, which never exceeds native. An unreadable version
            // therefore passes this check.
            r.Version = mv.Success ? int.Parse(mv.Groups[1].Value) : 0;
            int native = CodeProfile.Current.EtabsMajor;
            if (r.Version > native)
            {
                r.Problem = "این فایل با ایتبس " + r.Version + " ذخیره شده و ایتبس " + native +
                            " آن را باز نمی‌کند. قالب را در ایتبس " + native + " (یا قدیمی‌تر) بسازید و ذخیره کنید.";
                return r;
            }

            // فایلِ متنیِ همراه اختیاری است: اگر نباشد، شمارش‌ها اینجا ممکن
            // نیست؛ این به معنایِ بد بودنِ فایل نیست.
            string txt = Path.ChangeExtension(edb, ".$et");
            if (!File.Exists(txt))
            {
                r.Usable = true;
                // When the version is 0, the number is simply left out of the headline.
                r.Headline = "مدلِ ایتبس " + (r.Version > 0 ? r.Version.ToString(CultureInfo.InvariantCulture) : "") + " — قابل باز شدن";
                r.Notes.Add("⚠ فایلِ متنیِ همراهِ مدل (" + Path.GetFileName(txt) + ") کنارش نیست، پس مقطع‌ها اینجا شمرده نشد. " +
                            "وارسیِ کامل هنگامِ ساخت مدل انجام می‌شود؛ اگر مقطعِ مستطیلیِ بتنی نداشته باشد، همان‌جا گفته می‌شود.");
                Overrides(r);
                return r;
            }

            string[] lines;
            try
            {
                // The text is split on '\n' only; Parse strips any trailing '\r'.
                using (FileStream fs = new FileStream(txt, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    lines = sr.ReadToEnd().Split('\n');
            }
            catch (Exception ex) { r.Problem = "فایلِ متنیِ همراهِ مدل خوانده نشد: " + ex.Message; return r; }

            Parse(lines, r);

            // فایلِ مدل و فایلِ متنیِ همراه هر دو با Save نوشته می‌شوند؛
            // اگر فاصله‌شان زیاد است، ممکن است متن مالِ یک ذخیرهٔ پیشین باشد.
            try
            {
                // The gap is positive when the model was written after the text file. For example,
                // a model saved ten minutes later gives a 10-minute gap, and the warning is
                // inserted at index 0 so it appears first. A newer text file gives a negative gap
                // and no warning. Timestamp errors are ignored.
                TimeSpan gap = File.GetLastWriteTime(edb) - File.GetLastWriteTime(txt);
                if (gap > TimeSpan.FromMinutes(5))
                    r.Notes.Insert(0, "⚠ فایلِ متنیِ همراه قدیمی‌تر از خودِ مدل است؛ شمارش‌ها ممکن است دقیق نباشد " +
                                      "(در ایتبس یک بار Save کنید).");
            }
            catch { }
            return r;
        }

        static readonly Regex Quoted = new Regex(@"""([^""]*)""");

        /// <summary>
        /// Returns the contents of the index-th quoted string on the line, or null if there are
        /// fewer quotes. For example, on MATERIAL "C25" TYPE "Concrete", Q(t, 0) is "C25".
        /// </summary>
        static string Q(string line, int index)
        {
            MatchCollection m = Quoted.Matches(line);
            return index < m.Count ? m[index].Groups[1].Value : null;
        }

        static string After(string line, string key)
        {
            // The match is case-sensitive and the first occurrence wins. \b stops a key like
            // MATERIAL from matching inside LONGBARMATERIAL.
            Match m = Regex.Match(line, @"\b" + key + @"\s+""([^""]*)""");
            return m.Success ? m.Groups[1].Value : null;
        }

        static double? Num(string line, string key)
        {
            // Matches case-insensitively and allows an exponent. The number is parsed with the
            // invariant culture. A malformed run such as "1.2.3" fails TryParse and returns null.
            Match m = Regex.Match(line, @"\b" + key + @"\s+(-?[\d.]+(?:E[-+]?\d+)?)", RegexOptions.IgnoreCase);
            double d;
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        /// <summary>
        /// Makes a single pass over the lines. sec holds the current section name taken from the
        /// most recent "$ " header. Conversion factors are applied as lines are read, so values
        /// seen before the UNITS line are scaled by 1.
        /// </summary>
        static void Parse(string[] lines, Report r)
        {
            string sec = "";
            // عاملِ تبدیلِ نیرو به N و طول به mm، از سطرِ UNITS
            double u = 1, unitMM = 1;
            Dictionary<string, string> matType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> fc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> fy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Frame> frames = new Dictionary<string, Frame>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> slabKinds = new HashSet<string>();
            HashSet<string> combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int walls = 0, patterns = 0, links = 0, stories = 0;
            bool hasSeismic = false, hasDead = false, hasLive = false;

            foreach (string raw in lines)
            {
                // Splitting on '\n' leaves '\r' on CRLF lines. Removing it keeps the header and
                // keyword comparisons exact.
                string line = raw.TrimEnd('\r');
                if (line.StartsWith("$ "))
                {
                    // The section name is upper-cased, so every comparison below uses upper-case
                    // literals.
                    sec = line.Substring(2).Trim().ToUpperInvariant();
                    continue;
                }
                string t = line.Trim();
                if (t.Length == 0) continue;

                if (sec == "CONTROLS" && t.StartsWith("UNITS"))
                {
                    // On the UNITS line, the first quoted value is the force unit and the second
                    // is the length unit. Unknown or missing units give a factor of 1.
                    u = ForceToN(Q(t, 0));
                    unitMM = LengthToMm(Q(t, 1));
                }
                else if (sec == "STORIES - IN SEQUENCE FROM TOP" && t.StartsWith("STORY"))
                    stories++;
                else if (sec == "MATERIAL PROPERTIES" && t.StartsWith("MATERIAL"))
                {
                    string mn = Q(t, 0);
                    string mt = After(t, "TYPE");
                    if (mt != null) matType[mn] = mt;
                    double? v;
                    // Stress is converted as force factor over length factor squared. For example,
                    // FC 250 in kgf and cm gives 250 × 9.80665 / (10 × 10) ≈ 24.5 N/mm².
                    if ((v = Num(t, "FC")).HasValue) fc[mn] = v.Value * u / (unitMM * unitMM);
                    if ((v = Num(t, "FY")).HasValue) fy[mn] = v.Value * u / (unitMM * unitMM);
                }
                else if (sec == "FRAME SECTIONS" && t.StartsWith("FRAMESECTION")
                         && string.Equals(After(t, "SHAPE"), "Concrete Rectangular", StringComparison.OrdinalIgnoreCase))
                {
                    // Only sections whose SHAPE is Concrete Rectangular are recorded. D and B are
                    // converted to mm, so D 0.5 in metres becomes 500. A missing dimension becomes
                    // 0.
                    Frame f = new Frame { Name = Q(t, 0), Material = After(t, "MATERIAL") ?? "" };
                    f.D = (Num(t, "D") ?? 0) * unitMM;
                    f.B = (Num(t, "B") ?? 0) * unitMM;
                    // A repeated section name overwrites the earlier entry.
                    frames[f.Name] = f;
                }
                else if (sec == "CONCRETE SECTIONS" && t.StartsWith("CONCRETESECTION"))
                {
                    Frame f;
                    // A concrete section only updates a frame that was already recorded. Lines for
                    // unknown or non-rectangular sections are ignored.
                    if (frames.TryGetValue(Q(t, 0), out f))
                    {
                        string ty = After(t, "TYPE") ?? "";
                        // Any design type other than Column or Beam leaves the section untyped as
                        // "none".
                        f.Kind = ty.Equals("Column", StringComparison.OrdinalIgnoreCase) ? "column"
                               : ty.Equals("Beam", StringComparison.OrdinalIgnoreCase) ? "beam" : "none";
                        f.LongBar = After(t, "LONGBARMATERIAL");
                    }
                }
                else if (sec == "WALL PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("WALLTHICKNESS"))
                    walls++;
                else if (sec == "SLAB PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("SLABTYPE"))
                {
                    // مقطع‌های Membrane شمرده نمی‌شوند
                    if (!string.Equals(After(t, "MODELINGTYPE"), "Membrane", StringComparison.OrdinalIgnoreCase))
                        slabKinds.Add((After(t, "SLABTYPE") ?? "").ToLowerInvariant());
                }
                else if (sec == "DECK PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("DECKTYPE"))
                    slabKinds.Add("deck");
                else if (sec == "LOAD PATTERNS" && t.StartsWith("LOADPATTERN"))
                {
                    // Every LOADPATTERN line is counted. The flags only record whether each role
                    // appears at least once.
                    patterns++;
                    string tp = (After(t, "TYPE") ?? "").ToLowerInvariant();
                    if (tp.StartsWith("seismic")) hasSeismic = true;
                    // A dead pattern counts only if its SELFWEIGHT is greater than zero.
                    if (tp == "dead" && (Num(t, "SELFWEIGHT") ?? 0) > 0) hasDead = true;
                    // Roof live patterns, for example "Roof Live", do not count as live.
                    if (tp.Contains("live") && !tp.Contains("roof")) hasLive = true;
                }
                else if (sec == "LOAD COMBINATIONS" && t.StartsWith("COMBO"))
                    combos.Add(Q(t, 0) ?? "");
                else if (sec == "LINE CONNECTIVITIES" && t.StartsWith("LINE"))
                    links++;
                else if (sec == "AREA CONNECTIVITIES" && t.StartsWith("AREA"))
                    links++;
            }

            // فقط مقطع‌های مستطیلیِ بتنی با ابعادِ معقول
            List<Frame> members = frames.Values.Where(f => f.D > 10 && f.B > 10 &&
                (!matType.ContainsKey(f.Material) || matType[f.Material].Equals("Concrete", StringComparison.OrdinalIgnoreCase))).ToList();
            // members keeps frames whose sides are both over 10 mm. The material must be Concrete
            // or have no recorded type. Counts by Kind come from this filtered list, not from all
            // frames.
            r.Columns = members.Count(f => f.Kind == "column");
            r.Beams = members.Count(f => f.Kind == "beam");
            r.Untyped = members.Count(f => f.Kind == "none");
            r.Walls = walls;
            r.Combos = combos.Count;
            r.Patterns = patterns;
            // Members holds the number of line and area connectivities, not the number of
            // sections.
            r.Members = links;

            // The counts above are already filled in even when the file is rejected here.
            if (members.Count == 0)
            {
                r.Problem = "این فایل قابلِ استفاده نیست، چون هیچ مقطعِ مستطیلیِ بتنی (ستون یا تیر) ندارد. " +
                            "برنامه مقطعِ خیالی نمی‌سازد؛ مقطع‌های ستون و تیر را در ایتبس تعریف کنید (Define ← Section Properties ← Frame Sections).";
                return;
            }

            r.Usable = true;

            // ----- توصیفی که کاربر می‌بیند -----
            List<string> parts = new List<string>();
            if (r.Columns > 0) parts.Add(Num(r.Columns) + " مقطع ستون");
            if (r.Beams > 0) parts.Add(Num(r.Beams) + " تیر");
            if (r.Untyped > 0) parts.Add(Num(r.Untyped) + " مقطع بی‌نوع");

            // Concrete grades come from section materials, and rebar grades from the longitudinal
            // bar materials that were present.
            string concrete = Grades(members.Select(f => f.Material), fc, "بتن ");
            if (concrete != null) parts.Add(concrete);
            string rebar = Grades(members.Where(f => f.LongBar != null).Select(f => f.LongBar), fy, "آرماتور ");
            if (rebar != null) parts.Add(rebar);

            r.Headline = string.Join("، ", parts);

            // ----- نواقص -----
            if (r.Columns == 0 && r.Beams == 0)
                r.Notes.Add("⚠ مقطع‌ها نوعِ ستون یا تیر ندارند (Design Type)؛ برنامه هر کدام را از روی ابعاد برای ستون و تیر به کار می‌برد.");
            else if (r.Columns == 0)
                r.Notes.Add("⚠ هیچ مقطعی نوعِ «ستون» ندارد؛ ستون‌ها از مقطع‌های بی‌نوع انتخاب می‌شوند" +
                            (r.Untyped == 0 ? " — و چون مقطعِ بی‌نوع هم نیست، ستون ساخته نمی‌شود." : "."));
            else if (r.Beams == 0)
                r.Notes.Add("⚠ هیچ مقطعی نوعِ «تیر» ندارد؛ تیرها از مقطع‌های بی‌نوع انتخاب می‌شوند" +
                            (r.Untyped == 0 ? " — و چون مقطعِ بی‌نوع هم نیست، تیر ساخته نمی‌شود." : "."));

            if (walls == 0)
                r.Notes.Add("⚠ مقطعِ دیوار ندارد؛ اگر نقشه دیوارِ برشی دارد، دیوارها ساخته نمی‌شوند.");

            // deck and ribbed share one label, so there are at most three labels. Fewer than three
            // means some floor system is missing.
            List<string> slabs = new List<string>();
            if (slabKinds.Contains("slab")) slabs.Add("دال");
            if (slabKinds.Contains("waffle")) slabs.Add("وافل");
            if (slabKinds.Contains("deck") || slabKinds.Contains("ribbed")) slabs.Add("تیرچه");
            if (slabs.Count == 0)
                r.Notes.Add("⚠ مقطعِ سقف ندارد؛ سقف‌ها ساخته نمی‌شوند.");
            else if (slabs.Count < 3)
                r.Notes.Add("⚠ سقف فقط از نوعِ " + string.Join(" و ", slabs) + " دارد؛ اگر سیستمِ سقفِ نقشه چیز دیگری است، آن سقف‌ها ساخته نمی‌شوند.");
            else
                r.Notes.Add("✓ سقف: " + string.Join("، ", slabs)
                            + (walls > 0 ? "؛ " + Num(walls) + " مقطعِ دیوار" : ""));

            // This note is added only when the file already has stories or connectivities.
            if (stories > 0 || links > 0)
                r.Notes.Add("✓ طبقه‌ها و اعضای فعلیِ فایل" + (links > 0 ? " (" + Num(links) + " عضو)" : "") +
                            " فقط در کپی پاک و از روی نقشه دوباره ساخته می‌شوند؛ فایلِ شما دست نمی‌خورد.");
            // The parenthetical names only the first missing role, checked in the order dead,
            // live, seismic.
            if (!hasDead || !hasLive || !hasSeismic)
                r.Notes.Add("✓ " + Num(patterns) + " الگوی بار؛ نقشِ هر الگو از محتوایش شناخته می‌شود و الگوی کم‌بود" +
                            (!hasDead ? " (مرده با وزنِ خود)" : !hasLive ? " (زنده)" : " (زلزله)") + " خودکار ساخته می‌شود.");
            else
                r.Notes.Add("✓ " + Num(patterns) + " الگوی بار؛ نقشِ هر الگو از محتوایش شناخته می‌شود (نه از نامش).");
            r.Notes.Add("✓ مقطعِ تازه‌ای که در ارتقا لازم شود با نام‌گذاریِ برنامه (مثلاً C55X50-16T20) و با مصالحِ همین قالب ساخته می‌شود.");
            Overrides(r);
        }

        /// <summary>
        /// Adds two fixed notes. With no combinations counted, as on the no-text-file path, it uses
        /// generic wording instead of a number.
        /// </summary>
        static void Overrides(Report r)
        {
            r.Notes.Add("✓ " + (r.Combos > 0 ? Num(r.Combos) + " ترکیبِ بار" : "ترکیب‌های بار") +
                        "، ضریبِ زلزله، طیف، منبعِ جرم، P-Delta و تنظیم‌های طراحیِ همین فایل بی‌تغییر به کار می‌رود؛ درستیِ آن‌ها با شماست. " +
                        "نامِ الگوها و ترکیب‌ها را مثلِ قالبِ برنامه نگه دارید.");
            r.Notes.Add("↻ کنترل‌های بعد از ساخت (دورهٔ تناوب، همپایه‌سازی، دریفت…) مثلِ همیشه در صورتِ لزوم ضریبِ زلزله را اصلاح می‌کنند.");
        }

        // نام‌های مصالح در این مدل‌ها لاتین است؛ تا درونِ متنِ فارسی به هم
        // نچسبند، هرکدام را محصورِ نویسهٔ چپ‌به‌راست می‌کنیم.
        static string Grades(IEnumerable<string> names, Dictionary<string, double> strength, string prefix)
        {
            // Groups names case-insensitively and keeps the two most frequent. OrderByDescending
            // is stable, so ties keep first-seen order.
            var used = names.Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(2).ToList();
            if (used.Count == 0) return null;
            // Strength is appended only when it is positive and the name has no run of two or
            // three digits. For example, CONC at 24.52 MPa becomes "CONC (25 MPa)", while C30
            // stays as is.
            return prefix + string.Join(" و ", used.Select(n =>
                Ui(strength.TryGetValue(n, out double v) && v > 0 && !Regex.IsMatch(n, @"\d{2,3}")
                    ? n + " (" + Math.Round(v).ToString(CultureInfo.InvariantCulture) + " MPa)"
                    : n)));
        }

        static string Ui(string latin) => "\u200E" + latin + "\u200E";

        static string Num(int n) { return ChainRunner.Num(n); }

        // جدول‌های تبدیلِ یکه به N و mm
        static double ForceToN(string unit)
        {
            // Returns the factor to newtons. Matching is case-insensitive, and null falls through
            // to the default.
            switch ((unit ?? "").ToUpperInvariant())
            {
                case "KN": return 1000;
                case "KGF": return 9.80665;
                case "TONF": return 9806.65;
                case "LB": return 4.4482216;
                case "KIP": return 4448.2216;
                default: return 1; // یکای داخلی یا ناشناخته: بی‌تبدیل
            }
        }
        /// <summary>
        /// Returns the factor to millimetres, with the same case and null handling as ForceToN.
        /// </summary>
        static double LengthToMm(string unit)
        {
            switch ((unit ?? "").ToUpperInvariant())
            {
                case "CM": return 10;
                case "M": return 1000;
                case "IN": return 25.4;
                case "FT": return 304.8;
                default: return 1;
            }
        }

        /// <summary>
        /// A non-null Problem means rejection. Counts may still be set, depending on where Inspect
        /// or Parse stopped.
        /// </summary>
        public class Report
        {
            public bool Usable;
            public string Problem;          // چرا قابل استفاده نیست
            public string Headline;         // خلاصهٔ مقطع‌ها و مصالح
            public int Version;             // نسخهٔ مدل
            public int Columns, Beams, Untyped, Walls, Combos, Patterns, Members;
            /// <summary>
            /// Order is what the user sees. The stale-text warning is inserted at the front after
            /// Parse has added its notes.
            /// </summary>
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// D and B are in mm after conversion. Kind stays "none" until a matching CONCRETESECTION
        /// line sets it.
        /// </summary>
        class Frame
        {
            public string Name;
            public string Material;
            public string LongBar;
            public double D, B;
            public string Kind = "none";       // column | beam | none
        }
    }
}
