/*
 * Builds an in-memory summary of a structural model from a line-based text export, for report
 * generation. `Load` reads the file line by line, tokenizes each line and hands it to `Read`,
 * which switches on the first token to fill stories, materials, section properties, loads, cases,
 * combinations and element counts. Later lines add to or overwrite records that earlier lines
 * created, so the file order matters. For example, UNITS must come before area and line loads, and
 * LINE/AREA definitions must come before their assignments. Properties computed afterwards turn
 * the collected data into unit factors and filtered lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ETABS.Reporting.Booklet
{
    public class EtabsTextModel
    {
        // ===================================================== الگو
        public string FilePath { get; private set; }
        /// <summary>
        /// Units default to newtons and millimetres until a UNITS line replaces them; the
        /// conversion properties read these fields at the moment they are called.
        /// </summary>
        public string ForceUnit = "N", LengthUnit = "MM";

        public readonly List<EtStory> Stories = new List<EtStory>();
        public readonly Dictionary<string, EtMaterial> Materials =
            new Dictionary<string, EtMaterial>(StringComparer.OrdinalIgnoreCase);
        public readonly List<EtShellProp> ShellProps = new List<EtShellProp>();
        public readonly List<EtLoadPattern> LoadPatterns = new List<EtLoadPattern>();
        public readonly List<EtSeismic> Seismic = new List<EtSeismic>();
        public string PDeltaMethod;
        /// <summary>
        /// Each entry pairs a P-Delta load pattern name with its scale factor, in file order.
        /// </summary>
        public readonly List<KeyValuePair<string, double>> PDeltaLoads = new List<KeyValuePair<string, double>>();
        public readonly List<EtMassSource> MassSources = new List<EtMassSource>();
        /// <summary>
        /// Maps a spectrum function name to its (period, value) points, each stored as a
        /// two-element array.
        /// </summary>
        public readonly Dictionary<string, List<double[]>> Spectra = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<EtLoadCase> LoadCases = new List<EtLoadCase>();
        public readonly List<EtCombo> Combos = new List<EtCombo>();
        public readonly Dictionary<string, string> ConcretePrefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> WallPrefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Piers = new List<string>();
        public readonly List<string> Diaphragms = new List<string>();
        /// <summary>
        /// The modifier dictionaries map a formatted stiffness modifier, such as "0.7", to how many
        /// assigned objects use it; "1" stands for objects with no modifier given.
        /// </summary>
        public readonly Dictionary<string, int> ColumnModifiers = new Dictionary<string, int>();
        public readonly Dictionary<string, int> BeamModifiers = new Dictionary<string, int>();
        public readonly Dictionary<string, int> WallModifiers = new Dictionary<string, int>();
        /// <summary>
        /// Counts rigid-zone factors over every LINEASSIGN whose object has a known line type,
        /// braces included; "0" counts assignments without a factor.
        /// </summary>
        public readonly Dictionary<string, int> RigidZones = new Dictionary<string, int>();
        public int Columns, Beams, Braces, Walls, Floors;
        /// <summary>
        /// Object name to upper-cased object type, taken from LINE and AREA lines; assignments look
        /// up these maps to classify what they count.
        /// </summary>
        readonly Dictionary<string, string> _lineType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _areaType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<EtObjLoad> AreaLoads = new List<EtObjLoad>();
        public readonly List<EtObjLoad> LineLoads = new List<EtObjLoad>();
        /// <summary>
        /// Frame section to material name, and concrete section to "longitudinal|confinement" rebar
        /// material names joined by a pipe.
        /// </summary>
        readonly Dictionary<string, string> _sectionMat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _sectionRebar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every section named in a line or area assignment, so only sections actually placed in
        /// the model are reported.
        /// </summary>
        readonly HashSet<string> _usedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>مصالحی که در مدل به کار رفته‌اند.</summary>
        public List<EtMaterial> UsedMaterials
        {
            get
            {
                // Gathers material names from each used section's frame material, rebar materials
                // and shell material, then adds the wall rebar materials from the wall
                // preferences.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in _usedSections)
                {
                    string m;
                    if (_sectionMat.TryGetValue(s, out m)) names.Add(m);
                    if (_sectionRebar.TryGetValue(s, out m))
                        foreach (string x in m.Split('|')) if (x.Length > 0) names.Add(x);
                    EtShellProp sp = ShellProps.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase));
                    if (sp != null && sp.Material != null) names.Add(sp.Material);
                }
                string wm;
                if (WallPrefs.TryGetValue("REBARMATERIAL", out wm)) names.Add(wm);
                if (WallPrefs.TryGetValue("REBARSHEARMATERIAL", out wm)) names.Add(wm);

                var u = Materials.Values.Where(m => names.Contains(m.Name)).ToList();
                // If no used material matches a defined material, every defined material is
                // returned instead of an empty list.
                return u.Count > 0 ? u : Materials.Values.ToList();   // افتادگی: همه
            }
        }

        public List<EtShellProp> UsedShellProps
        {
            // Shell property names are matched case-insensitively against the assigned sections.
            get { return ShellProps.Where(p => _usedSections.Contains(p.Name)).ToList(); }
        }

        /// <summary>ضریب تبدیل نیروی مدل به kN.</summary>
        public double ToKN
        {
            get
            {
                // Any unit not listed, including "N", falls back to 1e-3. The kgf and tonf factors
                // come from standard gravity, 9.80665 m/s².
                switch ((ForceUnit ?? "").ToUpperInvariant())
                {
                    case "KN": return 1;
                    case "KGF": return 9.80665e-3;
                    case "TONF": return 9.80665;
                    case "LB": return 4.44822e-3;
                    case "KIP": return 4.44822;
                    default: return 1e-3;   // N
                }
            }
        }

        static void Count(Dictionary<string, int> d, string key)
        {
            // A key not yet present reads as 0, so the first call stores 1.
            int c; d.TryGetValue(key, out c); d[key] = c + 1;
        }

        /// <summary>ضریب تبدیل طول مدل به متر.</summary>
        public double ToMeter
        {
            get
            {
                // Unknown length units are treated as millimetres.
                switch ((LengthUnit ?? "").ToUpperInvariant())
                {
                    case "MM": return 1e-3;
                    case "CM": return 1e-2;
                    case "M": return 1;
                    case "IN": return 0.0254;
                    case "FT": return 0.3048;
                    default: return 1e-3;
                }
            }
        }

        /// <summary>تبدیل تنش مدل به مگاپاسکال.</summary>
        public double ToMPa
        {
            get
            {
                // Works in N and mm so the ratio is N/mm², which equals MPa. For kN and m: f =
                // 1000 and l = 1000, so 1000 / 1e6 gives 0.001 MPa per kN/m².
                double f = ToKN * 1e3; // → N
                double l = ToMeter * 1e3; // m → mm
                return f / (l * l);
            }
        }

        public double TotalHeightM
        {
            // Base stories are skipped, and story heights are stored in model units. The sum is
            // converted with the units in force when this is called.
            get { return Stories.Where(s => !s.IsBase).Sum(s => s.Height) * ToMeter; }
        }

        /// <summary>منبع جرم پیش‌فرض (پیش‌فرض خود نرم‌افزار).</summary>
        public EtMassSource DefaultMassSource
        {
            get
            {
                // Prefers a source flagged as default; otherwise it takes the last source that has
                // load entries. It returns null when neither exists.
                EtMassSource m = MassSources.FirstOrDefault(x => x.IsDefault)
                              ?? MassSources.LastOrDefault(x => x.Loads.Count > 0);
                return m;
            }
        }

        public static EtabsTextModel Load(string path)
        {
            // Lines starting with "$" only update the section variable. Every other non-blank line
            // goes to Read, which dispatches on the line's own first token.
            var m = new EtabsTextModel { FilePath = path };
            string section = "";
            foreach (string raw in File.ReadLines(path, Encoding.Default))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("$")) { section = line.TrimStart('$', ' ').Trim().ToUpperInvariant(); continue; }
                try
                {
                    // Any exception from a line is swallowed and the line is skipped. For example,
                    // a STORY line with no name throws on t[1] and is dropped without stopping the
                    // rest of the file.
                    m.Read(section, line);
                }
                catch
                {
                    // هر خط مشکل‌دار خوانده نمی‌شود.
                }
            }
            return m;
        }

        void Read(string section, string line)
        {
            List<string> t = Tokens(line);
            if (t.Count == 0) return;
            // The keyword match ignores case, but values compared later, such as "Yes" or
            // "SPECTRUM", must match exactly.
            string key = t[0].ToUpperInvariant();
            switch (key)
            {
                case "UNITS":
                    if (t.Count >= 3) { ForceUnit = t[1]; LengthUnit = t[2]; }
                    break;

                case "STORY":
                    {
                        var s = new EtStory { Name = t[1] };
                        s.Height = Num(t, "HEIGHT");
                        s.Elev = Num(t, "ELEV");
                        // A story counts as the base when it gives ELEV but no HEIGHT. Missing
                        // values read as 0.
                        s.IsBase = Has(t, "ELEV") && !Has(t, "HEIGHT");
                        Stories.Add(s);
                    }
                    break;

                case "DIAPHRAGM":
                    // The diaphragm type, when given, is appended in parentheses, e.g. "D1
                    // (Rigid)".
                    if (t.Count > 1) Diaphragms.Add(t[1] + (Has(t, "TYPE") ? " (" + Str(t, "TYPE") + ")" : ""));
                    break;

                case "MATERIAL":
                    {
                        EtMaterial mat;
                        // Materials can be spread over several lines. The first line creates the
                        // entry and later lines only overwrite the properties they mention. Values
                        // are kept in model units.
                        if (!Materials.TryGetValue(t[1], out mat))
                        { mat = new EtMaterial { Name = t[1] }; Materials[t[1]] = mat; }
                        if (Has(t, "TYPE")) mat.Type = Str(t, "TYPE");
                        if (Has(t, "WEIGHTPERVOLUME")) mat.WeightPerVolume = Num(t, "WEIGHTPERVOLUME");
                        if (Has(t, "E")) mat.E = Num(t, "E");
                        // The Poisson ratio is read from the U keyword.
                        if (Has(t, "U")) mat.Nu = Num(t, "U");
                        if (Has(t, "FC")) mat.Fc = Num(t, "FC");
                        if (Has(t, "FY")) mat.Fy = Num(t, "FY");
                        if (Has(t, "FU")) mat.Fu = Num(t, "FU");
                        break;
                    }

                case "SHELLPROP":
                    {
                        string name = t[1];
                        // Shell properties are merged by exact, case-sensitive name. When both
                        // SLABTHICKNESS and WALLTHICKNESS are present, the wall value is applied
                        // last and wins.
                        EtShellProp p = ShellProps.FirstOrDefault(x => x.Name == name);
                        if (p == null) { p = new EtShellProp { Name = name }; ShellProps.Add(p); }
                        if (Has(t, "PROPTYPE")) p.PropType = Str(t, "PROPTYPE");
                        if (Has(t, "MATERIAL")) p.Material = Str(t, "MATERIAL");
                        if (Has(t, "SLABTYPE")) p.SlabType = Str(t, "SLABTYPE");
                        if (Has(t, "SLABTHICKNESS")) p.Thickness = Num(t, "SLABTHICKNESS");
                        if (Has(t, "WALLTHICKNESS")) p.Thickness = Num(t, "WALLTHICKNESS");
                        if (Has(t, "OVERALLDEPTH")) p.Depth = Num(t, "OVERALLDEPTH");
                        // An M11MOD line replaces any earlier modifier text, while an F11MOD line
                        // appends to it with the separator.
                        if (Has(t, "M11MOD")) p.Modifiers = "m11 " + F(Num(t, "M11MOD")) + "، m22 " + F(Num(t, "M22MOD"));
                        if (Has(t, "F11MOD")) p.Modifiers = (p.Modifiers == null ? "" : p.Modifiers + "، ") + "f11 " + F(Num(t, "F11MOD"));
                        break;
                    }

                case "PIERNAME":
                    if (t.Count > 1) Piers.Add(t[1]);
                    break;

                case "LOADPATTERN":
                    LoadPatterns.Add(new EtLoadPattern
                    {
                        Name = t[1],
                        Type = Str(t, "TYPE"),
                        SelfWeight = Num(t, "SELFWEIGHT"),
                    });
                    break;

                case "SEISMIC":
                    Seismic.Add(new EtSeismic
                    {
                        Name = t[1],
                        Method = t.Count > 2 ? t[2] : "",
                        Dir = Str(t, "DIR"),
                        Ecc = Num(t, "ECC"),
                        TopStory = Str(t, "TOPSTORY"),
                        BottomStory = Str(t, "BOTTOMSTORY"),
                        C = Num(t, "SHEARCOEFF"),
                        K = Num(t, "HEIGHTEXPONENT"),
                    });
                    break;

                case "PDELTA":
                    if (Has(t, "METHOD")) PDeltaMethod = Str(t, "METHOD");
                    if (Has(t, "LOAD")) PDeltaLoads.Add(new KeyValuePair<string, double>(Str(t, "LOAD"), Num(t, "FACTOR")));
                    break;

                case "MASSSOURCE":
                    {
                        var ms = new EtMassSource
                        {
                            Name = t[1],
                            IncludeElements = Str(t, "INCLUDEELEMENTS") == "Yes",
                            IncludeLoads = Str(t, "INCLUDELOADS") == "Yes",
                            IsDefault = Str(t, "ISDEFAULT") == "Yes" || Str(t, "DEFAULT") == "Yes",
                        };
                        MassSources.Add(ms);
                        break;
                    }

                case "MASSSOURCELOAD":
                    {
                        // Load lines attach only to a mass source already read, and they use
                        // positional tokens: the pattern name, then the factor.
                        EtMassSource ms = MassSources.FirstOrDefault(x => x.Name == t[1]);
                        if (ms != null && t.Count > 3)
                            ms.Loads.Add(new KeyValuePair<string, double>(t[2], D(t[3])));
                        break;
                    }

                case "FUNCTION":
                    {
                        string fn = t[1];
                        // A FUNCTYPE SPECTRUM line creates or resets the spectrum. TIMEVAL lines
                        // are kept only for functions already registered this way.
                        if (Str(t, "FUNCTYPE") == "SPECTRUM") { Spectra[fn] = new List<double[]>(); break; }
                        List<double[]> sp;
                        if (Has(t, "TIMEVAL") && Spectra.TryGetValue(fn, out sp))
                        {
                            // TIMEVAL holds alternating numbers inside one quoted token. "0 0.5 1
                            // 0.8" gives points (0, 0.5) and (1, 0.8), and a trailing odd number
                            // is ignored.
                            string[] pairs = Str(t, "TIMEVAL").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i + 1 < pairs.Length; i += 2)
                                sp.Add(new[] { D(pairs[i]), D(pairs[i + 1]) });
                        }
                        break;
                    }

                case "LOADCASE":
                    {
                        string name = t[1];
                        EtLoadCase lc = LoadCases.FirstOrDefault(x => x.Name == name);
                        if (lc == null) { lc = new EtLoadCase { Name = name }; LoadCases.Add(lc); }
                        if (Has(t, "TYPE")) lc.Type = Str(t, "TYPE");
                        // The SF keyword does two jobs: on ACCEL lines it is the spectrum scale,
                        // and on LOADPAT lines it is the pattern factor.
                        if (Has(t, "ACCEL")) { lc.Accel = Str(t, "ACCEL"); lc.Function = Str(t, "FUNC"); lc.SF = Num(t, "SF"); }
                        if (Has(t, "ECCENRATIOTYPICAL")) lc.Ecc = Num(t, "ECCENRATIOTYPICAL");
                        // Mode counts are truncated toward zero by the int cast.
                        if (Has(t, "MAXMODES")) { lc.MaxModes = (int)Num(t, "MAXMODES"); lc.MinModes = (int)Num(t, "MINMODES"); }
                        if (Has(t, "LOADPAT")) lc.Patterns.Add(new KeyValuePair<string, double>(Str(t, "LOADPAT"), Num(t, "SF")));
                        if (Has(t, "MASSSOURCE")) lc.MassSource = Str(t, "MASSSOURCE");
                        break;
                    }

                case "COMBO":
                    {
                        string name = t[1];
                        EtCombo c = Combos.FirstOrDefault(x => x.Name == name);
                        if (c == null) { c = new EtCombo { Name = name }; Combos.Add(c); }
                        if (Has(t, "TYPE")) c.Type = Str(t, "TYPE");
                        // Design entries are stored as "design" or "design:combotype".
                        if (Has(t, "DESIGN")) c.Design.Add(Str(t, "DESIGN") + (Has(t, "COMBOTYPE") ? ":" + Str(t, "COMBOTYPE") : ""));
                        // A term may name either a load case or another combination, each with its
                        // scale factor.
                        if (Has(t, "LOADCASE")) c.Terms.Add(new KeyValuePair<string, double>(Str(t, "LOADCASE"), Num(t, "SF")));
                        if (Has(t, "LOADCOMBO")) c.Terms.Add(new KeyValuePair<string, double>(Str(t, "LOADCOMBO"), Num(t, "SF")));
                        break;
                    }

                case "CONCRETEPREFERENCE":
                    Pairs(t, ConcretePrefs);
                    break;
                case "WALLPREFERENCE":
                    Pairs(t, WallPrefs);
                    break;

                case "LINE":
                    // Later definitions of the same object name overwrite earlier ones.
                    if (t.Count > 2) _lineType[t[1]] = t[2].ToUpperInvariant();
                    break;
                case "AREA":
                    if (t.Count > 2) _areaType[t[1]] = t[2].ToUpperInvariant();
                    break;
                case "FRAMESECTION":
                    if (Has(t, "MATERIAL")) _sectionMat[t[1]] = Str(t, "MATERIAL");
                    break;
                case "CONCRETESECTION":
                    // A missing confinement material leaves an empty part after the pipe.
                    if (Has(t, "LONGBARMATERIAL")) _sectionRebar[t[1]] = Str(t, "LONGBARMATERIAL") + "|" + Str(t, "CONFINEBARMATERIAL");
                    break;
                case "AREALOAD":
                    if (Has(t, "FVAL")) AreaLoads.Add(new EtObjLoad
                    {
                        Obj = t[1],
                        Story = t.Count > 2 ? t[2] : "",
                        Pattern = Str(t, "LC"),
                        Value = Num(t, "FVAL") * ToKN / (ToMeter * ToMeter),
                    });
                    break;
                case "LINELOAD":
                    if (Has(t, "FSTART")) LineLoads.Add(new EtObjLoad
                    {
                        Obj = t[1],
                        Story = t.Count > 2 ? t[2] : "",
                        Pattern = Str(t, "LC"),
                        Value = Num(t, "FSTART") * ToKN / ToMeter,
                        Value2 = Num(t, "FEND") * ToKN / ToMeter,
                    });
                    break;
                case "LINEASSIGN":
                    if (Has(t, "SECTION")) _usedSections.Add(Str(t, "SECTION"));
                    // Assignments are counted only when the object's type was seen earlier on a
                    // LINE line.
                    if (t.Count >= 3 && _lineType.TryGetValue(t[1], out string ltype))
                    {
                        // Modifiers are keyed by their text from F, so 0.35 and 0.350 share one
                        // entry.
                        if (ltype == "COLUMN") { Columns++; Count(ColumnModifiers, Has(t, "PROPMODI33") ? F(Num(t, "PROPMODI33")) : "1"); }
                        else if (ltype == "BEAM") { Beams++; Count(BeamModifiers, Has(t, "PROPMODI33") ? F(Num(t, "PROPMODI33")) : "1"); }
                        else if (ltype == "BRACE") Braces++;
                        Count(RigidZones, Has(t, "RIGIDZONE") ? F(Num(t, "RIGIDZONE")) : "0");
                    }
                    break;
                case "AREAASSIGN":
                    if (Has(t, "SECTION")) _usedSections.Add(Str(t, "SECTION"));
                    if (t.Count >= 3 && _areaType.TryGetValue(t[1], out string atype))
                    {
                        // Only PANEL areas count as walls; FLOOR areas are counted without
                        // modifiers.
                        if (atype == "PANEL") { Walls++; Count(WallModifiers, Has(t, "PROPMODF11") ? F(Num(t, "PROPMODF11")) : "1"); }
                        else if (atype == "FLOOR") Floors++;
                    }
                    break;
            }
        }

        // ------------------------------------------------------------ ابزار
        internal static List<string> Tokens(string line)
        {
            // Splits on whitespace and keeps a quoted run as one token without its quotes, so
            // `STORY "Story 1" HEIGHT 3000` yields four tokens. An unclosed quote runs to the end
            // of the line.
            var list = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                if (line[i] == '"')
                {
                    int e = line.IndexOf('"', i + 1);
                    if (e < 0) e = line.Length;
                    list.Add(line.Substring(i + 1, e - i - 1)); i = e + 1;
                }
                else
                {
                    int e = i;
                    while (e < line.Length && !char.IsWhiteSpace(line[e])) e++;
                    list.Add(line.Substring(i, e - i)); i = e;
                }
            }
            return list;
        }

        static int Index(List<string> t, string key)
        {
            // The search starts at index 1 so the line's keyword is never taken as a key. Matching
            // ignores case.
            for (int i = 1; i < t.Count; i++) if (string.Equals(t[i], key, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        static bool Has(List<string> t, string key) { return Index(t, key) >= 0; }
        static string Str(List<string> t, string key)
        {
            int i = Index(t, key);
            // Returns an empty string when the key is absent or is the last token.
            return i < 0 || i + 1 >= t.Count ? "" : t[i + 1];
        }
        static double Num(List<string> t, string key) { return D(Str(t, key)); }

        internal static double D(string s)
        {
            double v;
            // Parses with the invariant culture, so a dot is always the decimal mark. Empty or
            // unparsable text gives 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        static void Pairs(List<string> t, Dictionary<string, string> into)
        {
            // Reads the tokens after the keyword as key/value pairs. A lone trailing token is
            // ignored, and repeated keys keep the last value.
            for (int i = 1; i + 1 < t.Count; i += 2) into[t[i]] = t[i + 1];
        }

        /// <summary>
        /// Keeps at most three decimals and drops trailing zeros: 0.3333 gives "0.333" and 1.0
        /// gives "1".
        /// </summary>
        internal static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    // ------------------------------------------------------------ مدل عنصرها
    public class EtStory { public string Name; public double Height; public double Elev; public bool IsBase; }
    /// <summary>
    /// Value holds area loads in kN/m², or the start intensity of a line load in kN/m. Value2 holds
    /// the line load's end intensity.
    /// </summary>
    public class EtObjLoad { public string Obj, Story, Pattern; public double Value, Value2; }
    public class EtMaterial
    {
        public string Name, Type;
        /// <summary>
        /// Material values stay in the model's own units; callers convert them with ToMPa or the
        /// other factors.
        /// </summary>
        public double WeightPerVolume, E, Nu, Fc, Fy, Fu;
    }

    public class EtShellProp
    {
        public string Name, PropType, Material, SlabType, Modifiers;
        public double Thickness, Depth;
    }

    public class EtLoadPattern
    {
        public string Name, Type;
        public double SelfWeight;
    }

    public class EtSeismic
    {
        public string Name, Method, Dir, TopStory, BottomStory;
        public double Ecc, C, K;
    }

    public class EtMassSource
    {
        public string Name;
        public bool IncludeElements, IncludeLoads, IsDefault;
        /// <summary>
        /// Each entry pairs a load pattern name with the factor it contributes to mass.
        /// </summary>
        public readonly List<KeyValuePair<string, double>> Loads = new List<KeyValuePair<string, double>>();
    }

    public class EtLoadCase
    {
        public string Name, Type, Accel, Function, MassSource;
        public double SF, Ecc;
        public int MaxModes, MinModes;
        /// <summary>
        /// Each entry pairs a load pattern name with its scale factor from a LOADPAT line.
        /// </summary>
        public readonly List<KeyValuePair<string, double>> Patterns = new List<KeyValuePair<string, double>>();
    }
}
