/*
 * Builds the settings window's data and saves it back out. Load takes form fields from the chosen
 * material's chain packs, where the first pack to declare a key wins, then adds settings-only
 * synthetic fields. It then fills Values in layers: field defaults, each pack's saved file, the
 * plugin's own file, then option checks and unit conversion. LoadSite, LoadFromDrawing and
 * PrefillFromModel later overwrite chosen entries of the shared Values dictionary. Save and
 * ValuesFor both call ApplySynthetic first, so the synthetic inputs are turned back into pack keys
 * before values leave the model. Static helpers check a user's own model for runs that start
 * part-way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>
    /// Builds the settings window's model from the installed packs' form fields plus a few
    /// settings-only synthetic keys; values persist per pack and in the plugin's own settings file.
    /// </summary>
    public class SettingsModel
    {
        // Synthetic settings-only keys (live beside the pack fields, not inside them).
        public const string DifferentY   = "_DifferentY";
        /// <summary>
        /// qa and ks are entered in kg/cm² and kg/cm³. Load derives them from AllowableBearing and
        /// SubgradeModulus when they are unset, and ApplySynthetic converts them back into those
        /// pack keys.
        /// </summary>
        public const string QaKg         = "_QaKgPerCm2";
        public const string KsKg         = "_KsKgPerCm3";
        /// <summary>
        /// Both engineer names go to the plugin's own file and to AppSettings in Save, and KeysOf
        /// attaches them to the fifth chain step's pack.
        /// </summary>
        public const string EngineerFa   = "_EngineerName";
        public const string EngineerLatin = "_EngineerNameLatin";
        /// <summary>
        /// City, Province and Locality are filled by LoadSite from the project. Save does not put
        /// them in the plugin's own file.
        /// </summary>
        public const string City         = "_City";
        public const string Province = "_Province";
        public const string Locality = "_Locality";
        /// <summary>
        /// The display combo for the code edition. Edition turns its text into 4 or 5, and
        /// ApplySynthetic copies that number into the pack key "Code2800Edition".
        /// </summary>
        public const string Edition2800 = "_Code2800Edition";
        /// <summary>
        /// These two strings are the combo's only options. Edition compares exactly against
        /// Edition4, so any other text counts as edition 5.
        /// </summary>
        public const string Edition5 = "ویرایش ۵";
        public const string Edition4 = "ویرایش ۴";
        /// <summary>
        /// This image path is attached to the cloned SnowZone field in AddSynthetic.
        /// </summary>
        public const string SnowMap = "maps/mabhas6-snow.png";
        public const string OtherTitle = "سایر";
        /// <summary>
        /// LoadSite skips work when p.Id equals this, so edits made after the first load for the
        /// same project are not overwritten.
        /// </summary>
        public string SiteFor;                      // which project the site inputs were loaded from
        /// <summary>
        /// Set from outside this class. ValuesFor passes a pack's entry on as "__controls", and
        /// Overlay ignores that key when reading saved files.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, object>>> ControlsByPack;
        /// <summary>
        /// Holds the "Id|Drawing" key of the last drawing whose values were written into the
        /// fields. LoadFromDrawing uses it to apply a drawing only once.
        /// </summary>
        string _drawingFor;

        /// <summary>
        /// The first-level keys, in display order. Unplaced treats these together with the Level2
        /// keys as already placed.
        /// </summary>
        public static readonly string[] Level1 = {
            "StoryCount", "StoryHeights","BasementCount", "BasementHeights", "SlabSystem","FloorSystem","LateralSystemX", DifferentY, "LateralSystemY",
            "Occupancy", "ImportanceGroup",
            City, "_Code2800Edition", "SiteClass", "Ss", "S1", "HazardZone","IrregularBuilding",
            QaKg, KsKg, "SoilTrial"
        };

        /// <summary>
        /// Side notes keyed by field. AddSynthetic attaches a note to a cloned field only when that
        /// field exists and has no side text of its own.
        /// </summary>
        static readonly Dictionary<string, string> Level1Side = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"StoryCount", "طبقه‌ها + بام؛ خرپشته و زیرزمین نه"}, {"BasementCount", "۰ یعنی زیرزمین ندارد"},
            {"SlabSystem", "در صورت وجود در DXF خودکار پر می‌شود"}, {"FloorSystem", "سیستم سقف سازه فولادی"}, {"LateralSystemX", "جدول ۳-۱ (ویرایش ۴: ۳-۴)"},
            {"Occupancy", "بار زنده از مبحث ششم"}, {"ImportanceGroup", "جدول ۱-۱ ۲۸۰۰ (ضریب اهمیت I)"},
            {City, "برف و باد از جدول مبحث ششم"}, {"_Code2800Edition", "پیش‌فرض ویرایش ۵"}, {"SiteClass", "از گزارش ژئوتکنیک"}, {"Ss", "از نقشهٔ پهنه‌بندی ۲۸۰۰"}, {"S1", "از نقشهٔ پهنه‌بندی ۲۸۰۰"},
            {"HazardZone", "پیوست ۱ ویرایش ۴ (فهرست شهرها)"}, {"IrregularBuilding", "همپایه‌سازی ۸۵٪ / ۹۰٪"},
            {QaKg, "از گزارش ژئوتکنیک · برای پی لازم است"}, {KsKg, "از گزارش ژئوتکنیک · برای پی لازم است"}
        };

        /// <summary>
        /// A themed group on the second level. Summary is evaluated against the live model, so it
        /// shows current values.
        /// </summary>
        public class Section {
            public string Title;
            /// <summary>
            /// May return an empty string when every part is blank, because Join drops null and
            /// whitespace parts.
            /// </summary>
            public Func<SettingsModel, string> Summary;
            public List<string> Keys = new List<string>();
        }

        // Themed sections; summaries are the real values, re-evaluated every render.
public static readonly Section[] Level2 = {
    new Section { Title="محل پروژه و زیرزمین", Keys={"_Province","_Locality","RetainingWalls"}, Summary=m=>Join(m.Text("_Province"), m.Number("BasementCount")>0 ? "دیوار حائل: "+m.Text("RetainingWalls") : "بدون زیرزمین") },
    new Section { Title="ساختمان و بارگذاری", Keys={"BraceConfig","ColumnSectionFamily","SteelGradeColumns","SteelGradeBeams","SnowZone","BalconyEdge","RailingDead","BalconyWallHeight","HasInfillX","HasInfillY","IncludeWind","WindSpeed","IncludeRain","RainDs","RainDh","RetainWallCm","SoilGamma","SoilK0","SoilPhi","SoilSurcharge","BaseAtBasementTop"}, Summary=m=>Join(m.Text("SnowZone")!=null ? "برف "+FirstWord(m.Text("SnowZone")) : null, m.Bool("IncludeWind")||m.Bool("IncludeRain") ? "با باد یا باران" : "بدون باد و باران") },
    new Section { Title="زلزله", Keys={"SeismicMethod","Orthogonal","AsdCombos","ServiceCombos"}, Summary=m=>Join(FirstWords(m.Text("SeismicMethod"),1), m.Bool("Orthogonal")?"اثر دو امتداد":null ) },
    new Section { Title="طراحی", Keys={"RoundsMode","MaxRounds","SuggestWalls","SoilType","WallMaxCm","MaxColTypesPerStory","SteelPriceKg","ConcretePriceM3","EnableDualBrace25","EnableMomentFrameChecks","EnableSCBFChecks","EnableEBFChecks","EnableBRBFChecks","EnableSPSWChecks","MomentConnType","SimpleConnType","ConcreteFcMPa"}, Summary=m=>m.IsSteel?Join(m.Text("RoundsMode"), m.Text("MomentConnType")):Join(m.Text("RoundsMode"), m.Bool("SuggestWalls")?"پیشنهاد دیوار روشن":"بدون پیشنهاد دیوار") },
    new Section { Title="نقشه‌ها و دفترچه", Keys={"ProjectName","_EngineerName", "_EngineerNameLatin", "Designer","SheetDate","WallBarMm"}, Summary=m=> Join("۵ نقشه", string.IsNullOrWhiteSpace(m.Text("_EngineerName")) ? "نام مهندس خالی" : "نام مهندس روی جدول عنوان") }
    };

        // `IsSteel` is set when loading the steel settings window.
        public bool IsSteel;

// Pack inputs the settings window never shows; they are resolved from the synthetic keys or the project.
public static readonly HashSet<string> Hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
    "ArchDrawing", "AllowableBearing", "SubgradeModulus", "KeepTemplateSettings" };
/// <summary>
/// ValuesFor copies these from Values into every pack's dictionary when the pack's form lacks them.
/// Seismic inputs entered for one pack therefore reach packs that do not declare them.
/// </summary>
static readonly string[] SharedSeismicKeys = { "LateralSystemX","LateralSystemY","ImportanceGroup","SiteClass","Ss","S1","HazardZone","IrregularBuilding","HasInfillX","HasInfillY","BaseStoryName","IgnoreStory","DualMethod4","Occupancy","SlabSystem","FloorSystem" };
        /// <summary>
        /// Filled in step order: the chosen material's packs first, then the other material's packs
        /// that are not already listed.
        /// </summary>
        public readonly List<ControlManifest> Packs = new List<ControlManifest>();
        /// <summary>
        /// Maps key to field. The first pack that declares a key wins, and AddSynthetic replaces
        /// some entries with retitled or annotated clones.
        /// </summary>
        public readonly Dictionary<string, ControlFormField> Fields = new Dictionary<string, ControlFormField>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values can be doubles, bools, strings or Json.NET values read from files. Text, Bool and
        /// Number normalise them when reading.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Chain pack ids that the registry could not resolve as packs. Those steps are left out of
        /// Packs and Fields.
        /// </summary>
        public readonly List<string> Missing = new List<string>();
        public int PrefilledFromModel;

        /// <summary>
        /// The order matters. Fields are collected, synthetic fields are added, defaults are set,
        /// saved files are overlaid (each pack, then the plugin's own), bad options are reset, and
        /// finally derived values are filled.
        /// </summary>
        public static SettingsModel Load(bool isSteel = false)
        {
            // IsSteel decides which chain is the main one, which own-settings file is used, and
            // which drawing rules apply.
            var m = new SettingsModel { IsSteel = isSteel };

            // Drop the cached catalog, then reload from disk so the current pack tree is seen.
            ControlRegistry.Reload();

// steps is this material's chain and other is the opposite one. Booklet steps are skipped in both,
// because they carry no pack.
ChainStep[] steps = ChainStep .ForMaterial(isSteel), other = ChainStep.ForMaterial(!isSteel);
            foreach (var step in steps.Where(s => !s.IsBooklet)) {
                // Ids that are unknown, or known but not packs, are recorded and skipped instead
                // of stopping the load.
                if (!ControlRegistry.TryGetById(step.PackId, out var pack) || pack == null || !pack.IsPack) { m.Missing.Add(step.PackId); continue; }
                m.Packs.Add(pack);
                foreach (var f in pack.Form ?? new List<ControlFormField>()) {
                    if (f == null || string.IsNullOrWhiteSpace(f.Key)) continue;
                    // Note and header rows are layout only, so they never become fields or values.
                    string type = ControlFormField.NormalizeType(f.Type);
                    if (type == "note" || type == "header") continue;      // prose / divider rows, never data
                    // With a duplicate key, the earlier pack's field definition is kept, so chain
                    // order decides titles, options and defaults.
                    if (!m.Fields.ContainsKey(f.Key)) m.Fields[f.Key] = f;     // shared first, pack order after
                }
            }
            // The other material's packs come in too (their fields are not shown).
            foreach (var step in other.Where(s => !s.IsBooklet)) {
                // Packs of the other material join Packs, but their fields are not added to
                // Fields. Their saved values are not overlaid here, and Save only rewrites those
                // of their keys that Values holds.
                if (!m.Packs.Any(p => string.Equals(p.Id, step.PackId, StringComparison.OrdinalIgnoreCase))
                    && ControlRegistry.TryGetById(step.PackId, out var packExtra) && packExtra != null && packExtra.IsPack) {
                    m.Packs.Add(packExtra);
                }
            }
            // Must run before the defaults loop, so the synthetic fields' defaults (false, 0.0, ""
            // and Edition5) reach Values.
            m.AddSynthetic();
            // Fields without a default get no entry at all, and Text then returns null for them.
            foreach (var f in m.Fields.Values)
                if (f.Default != null) m.Values[f.Key] = f.Default;
            // Values persist where each pack lives; the plugin's own values come last.
            foreach (var step in steps.Where(s => !s.IsBooklet)) {
                // Saved values are read per pack and limited to that pack's own form keys. When
                // two packs save the same key, the later step in the chain wins.
                var pack = m.Pack(step.PackId);
                if (pack == null) continue;
                var saved = ReadJson(ControlSettingsStore.PathFor(pack.Id));
                m.Overlay(saved, pack);
                // Runs after the overlay. It only sets heights when that pack's file has no
                // StoryHeights or BasementHeights entry of its own.
                m.MigrateHeights(saved);
            }
            // The plugin's own file is overlaid without a pack filter, so any key it holds wins
            // over the pack files, synthetic keys included.
            var ownSaved = ReadJson(ControlSettingsStore.PathFor(isSteel ? "brarovel-steel" : "brarovel"));
            m.Overlay(ownSaved, null);
            // A saved value that matches none of the field's options, ignoring case, falls back to
            // the default or the first option. For example, options {A, B} with saved "c" and no
            // default become "A".
            foreach (var f in m.Fields.Values) {
                if (f.Options == null || f.Options.Count == 0 || !m.Values.TryGetValue(f.Key, out var v) || v == null) continue;
                string cur = v.ToString();
                if (!f.Options.Any(o => string.Equals(o, cur, StringComparison.OrdinalIgnoreCase)))
                    m.Values[f.Key] = f.Default ?? f.Options[0];
            }

            // kg/cm² and kg/cm³ are the display units of the two synthetic inputs; the pack fields hold kN/m² and kN/m³.
            if (m.Number(QaKg) <= 0 && m.Number("AllowableBearing") > 0)
                m.Values[QaKg] = Math.Round(m.Number("AllowableBearing") / KgCm2ToKnM2, 2);
            // Example: SubgradeModulus 29419.95 kN/m³ gives 29419.95 / 9806.65 = 3.0 kg/cm³,
            // rounded to two decimals.
            if (m.Number(KsKg) <= 0 && m.Number("SubgradeModulus") > 0)
                m.Values[KsKg] = Math.Round(m.Number("SubgradeModulus") / KgCm3ToKnM3, 2);
            // When the plugin's file has no DifferentY, it is inferred. It is true only when the X
            // and Y system texts differ under an exact ordinal comparison.
            if (ownSaved == null || !ownSaved.ContainsKey(DifferentY) || ownSaved[DifferentY] == null)
                m.Values[DifferentY] = !string.Equals(m.Text("LateralSystemX"), m.Text("LateralSystemY"), StringComparison.Ordinal);
            // Code2800.Current is global state, so loading the model sets the edition used
            // elsewhere. ApplySynthetic keeps it in step afterwards.
            Code2800.Current = m.Edition;
            return m;
        }

        // Synthetic settings-only fields, plus retitled and annotated copies of some pack fields.
        void AddSynthetic() {
            // The X system field is retitled without a condition, so it always shows.
            Retitle("LateralSystemX", "سیستم سازه", null);
            // The Y system field is shown only when DifferentY is on. When the switch is off,
            // ApplySynthetic copies X into Y.
            Retitle("LateralSystemY", "سیستم سازه در جهت Y", DifferentY);
            // These assignments overwrite any pack field that has the same synthetic key.
            Fields[DifferentY] = new ControlFormField { Key = DifferentY, Type = "switch", Title = "سیستم سازه در دو جهت فرق دارد", Default = false };
            // Min = 0 lets IsValid reject negative qa.
            Fields[QaKg] = new ControlFormField { Key = QaKg, Type = "number", Default = 0.0, Min = 0, Title = "تنش مجاز خاک qa (کیلوگرم بر سانتی‌متر مربع)", Hint = "از گزارش ژئوتکنیک. اگر هنوز در دسترس نیست، عدد تقریبی وارد کنید و گزینهٔ «آزمایشی» را علامت بزنید" };
            Fields[KsKg] = new ControlFormField { Key = KsKg, Type = "number", Default = 0.0, Min = 0, Title = "ضریب بستر ks (کیلوگرم بر سانتی‌متر مکعب)", Hint = "از گزارش ژئوتکنیک" };
            Fields[EngineerFa] = new ControlFormField { Key = EngineerFa, Type = "text", Title = "نام مهندس محاسب", Default = "" };
            Fields[EngineerLatin] = new ControlFormField { Key = EngineerLatin, Type = "text", Title = "نام مهندس به لاتین (روی نقشه‌ها)", Default = "", Hint = "متن نقشه‌ها لاتین است؛ نام فارسی روی برگه وارونه نمایش داده می‌شود" };
            // The hint text is shown to the user as it stands.
            Fields[City] = new ControlFormField { Key = City, Type = "text", Title = "شهر محل پروژه", Default = "", Hint = "برای بار برف و باد از جدول‌های مبحث ششم استفاده می‌شود. نام شهر و عددهای ساختگاه (Ss، S1، نوع زمین، برف، باد) — بدون نام پروژه و بدون هیچ فایلی — به سرور فرستاده می‌شود تا در نسخه‌های بعدی خودکار پر شوند" };
            // A combo, so Load's option check resets an unknown saved edition to Edition5.
            Fields[Edition2800] = new ControlFormField { Key = Edition2800, Type = "combo", Title = "آیین‌نامهٔ ۲۸۰۰", Default = Edition5, Options = new List<string> { Edition5, Edition4 }, Hint = "ویرایش آیین‌نامهٔ ۲۸۰۰ برای همهٔ مرحله‌های این پروژه" };
            Fields[Province] = new ControlFormField { Key = Province, Type = "text", Title = "استان (اختیاری)", Default = "" };
            Fields[Locality] = new ControlFormField { Key = Locality, Type = "text", Title = "محله یا روستا (اختیاری)", Default = "" };
            // The field is cloned by a JSON round trip, so the field object held by the pack's
            // manifest keeps no image.
            if (Fields.TryGetValue("SnowZone", out var snow)) {
                var map = JsonConvert.DeserializeObject<ControlFormField>(JsonConvert.SerializeObject(snow));
                map.Image = SnowMap;
                map.ImageTitle = "منطقه‌بندی برف — شکل ۶-۷-۱ مبحث ششم (پیوست ۶-۵). شهرهای جدول ۶-۷-۱ منطقه را از جدول می‌گیرند؛ برای شهرهای دیگر از این نقشه (بند ۶-۷-۳)";
                Fields["SnowZone"] = map;
            }
            // Each side note goes on a fresh clone, so pack manifests stay unchanged. Fields that
            // already have side text keep it.
            foreach (var kv in Level1Side) {
                if (!Fields.TryGetValue(kv.Key, out var f) || !string.IsNullOrWhiteSpace(f.Side)) continue;
                var clone = JsonConvert.DeserializeObject<ControlFormField>(JsonConvert.SerializeObject(f));
                clone.Side = kv.Value;
                Fields[kv.Key] = clone;
            }
        }

        /// <summary>
        /// Does nothing when the key is absent. The clone leaves the pack's own field instance
        /// untouched.
        /// </summary>
        void Retitle(string key, string title, string showIf) {
            if (!Fields.TryGetValue(key, out var f)) return;
            var clone = JsonConvert.DeserializeObject<ControlFormField>(JsonConvert.SerializeObject(f));
            clone.Title = title;
            if (showIf != null) clone.ShowIf = showIf;
            Fields[key] = clone;
        }

        // Older saved files hold separate typical/first-story and basement heights; an untouched
        // StoryHeights/BasementHeights value is migrated to the "*=" rule form.
        void MigrateHeights(Dictionary<string, object> saved) {
            // Files that could not be read produce null, and nothing is migrated from them.
            if (saved == null) return;
            // Reads a saved number after NormalizeDigits, using invariant culture. A missing, null
            // or unparsable entry counts as 0.
            Func<string, double> n = k => saved.TryGetValue(k, out var v) && v != null
                ? double.TryParse(PluginForm.NormalizeDigits(Convert.ToString(v, CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0 : 0;
            // Writes at most three decimals with no trailing zeros, for example 3.25 gives "3.25"
            // and 3.0 gives "3".
            Func<double, string> f = d => d.ToString("0.###", CultureInfo.InvariantCulture);
            // Example: TypicalStoryHeight 3.2 with FirstStoryHeight 4 gives "*=3.2;Story1=4". With
            // a first storey of 3.2 or 0, it gives just "*=3.2".
            if (Fields.ContainsKey("StoryHeights") && !saved.ContainsKey("StoryHeights") && n("TypicalStoryHeight") > 0) {
                double typ = n("TypicalStoryHeight"), ft = n("FirstStoryHeight");
                Values["StoryHeights"] = "*=" + f(typ) + (ft > 0 && Math.Abs(ft - typ) > 1e-6 ? ";Story1=" + f(ft) : "");
            }
            // The single basement height becomes a rule with one row, for example 2.8 gives
            // "*=2.8".
            if (Fields.ContainsKey("BasementHeights") && !saved.ContainsKey("BasementHeights") && n("BasementHeight") > 0)
                Values["BasementHeights"] = "*=" + f(n("BasementHeight"));
        }

        // Keeps only the main "*=" row of a heights rule table.
        public string MainRowOnly(string key) {
            // When StoryHeightsInput.Main finds no main value, the text is returned unchanged,
            // which may be null.
            var s = ETABS.Desktop.Platform.StoryHeightsInput.Main(Text(key));
            return s == null ? Text(key) : "*=" + s.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs once per project id. Site and height values come from the project and overwrite
        /// whatever Load filled.
        /// </summary>
        public void LoadSite(ProjectState p) {
            if (p == null || SiteFor == p.Id) return;
            SiteFor = p.Id;
            Values[City] = p.City ?? "";
            Values[Province] = p.Province ?? "";
            Values[Locality] = p.Locality ?? "";
            // The basement count comes from the project first, then from the drawing, then
            // defaults to 0. It is stored as a double to match numeric fields.
            if (Fields.ContainsKey("BasementCount")) Values["BasementCount"] = (double)(p.Basements ?? DrawingPeek.Basements(p.Drawing) ?? 0);
            // Without a project value, only the main "*=" row of the current heights is kept,
            // which drops per-storey overrides.
            if (Fields.ContainsKey("StoryHeights")) Values["StoryHeights"] = p.StoryHeights ?? MainRowOnly("StoryHeights");
            if (Fields.ContainsKey("BasementHeights")) Values["BasementHeights"] = p.BasementHeights ?? MainRowOnly("BasementHeights");
        }

        // The fields fill from what the drawing tells: levels, basements, heights, slab system
        // and whether it has shear walls; the engineer can still change them afterwards.
        public string FromDrawing;                     // one-line Persian note for the window
        /// <summary>
        /// Kept while the same drawing stays selected, so DrawingMismatchNote can compare it with
        /// the form.
        /// </summary>
        public DrawingPeek.Info DrawingInfo;

        /// <summary>
        /// Fields are filled from the drawing only once per project-and-drawing pair, and only for
        /// projects that have no storey count yet. Later edits are not overwritten.
        /// </summary>
        public void LoadFromDrawing(ProjectState p) {
            // Single-model projects and projects without a drawing clear all drawing state, so a
            // stale note or comparison cannot carry over.
            if (p == null || p.IsSingle || string.IsNullOrWhiteSpace(p.Drawing)) {
                FromDrawing = null;
                DrawingInfo = null;
                _drawingFor = null;
                return;
            }
            string source = p.Id + "|" + p.Drawing;
            // The drawing is read again only when none has been read yet or the source changed.
            // The check uses _drawingFor, which is set only when values are applied.
            if (DrawingInfo == null || !string.Equals(_drawingFor, source, StringComparison.OrdinalIgnoreCase))
                DrawingInfo = DrawingPeek.ReadInfo(p.Drawing);
            // A project that already has storeys keeps DrawingInfo for the mismatch note, but its
            // fields are not changed.
            if (p.Stories > 0) return;
            // This pair has already been applied, so the user's edits since then stay.
            if (string.Equals(_drawingFor, source, StringComparison.OrdinalIgnoreCase)) return;
            FromDrawing = null;
            var di = DrawingInfo;
            // A drawing that gives neither a level count nor a slab system changes nothing and
            // leaves _drawingFor as it was.
            if (di == null || (!di.Levels.HasValue && di.SlabSystem == null)) return;
            _drawingFor = source;
            var read = new List<string>();
            if (di.Levels.HasValue && Fields.ContainsKey("StoryCount")) {
                Values["StoryCount"] = (double)di.Levels.Value;
                read.Add(ChainRunner.Num(di.Levels.Value) + " تراز تا بام");
            }
            // A basement count stored on the project wins over the drawing's.
            if (di.Basements.HasValue && !p.Basements.HasValue && Fields.ContainsKey("BasementCount"))
                Values["BasementCount"] = (double)di.Basements.Value;
            if (di.Levels.HasValue) {
                // Read after the possible update above, so the note reports the count that is now
                // in the form.
                int b = (int)Math.Round(Number("BasementCount"));
                read.Add(b > 0 ? ChainRunner.Num(b) + " زیرزمین" : "بدون زیرزمین");
            }
            if (!string.IsNullOrWhiteSpace(di.StoryHeights) && string.IsNullOrWhiteSpace(p.StoryHeights) && Fields.ContainsKey("StoryHeights"))
                Values["StoryHeights"] = di.StoryHeights;
            if (!string.IsNullOrWhiteSpace(di.BasementHeights) && string.IsNullOrWhiteSpace(p.BasementHeights) && Fields.ContainsKey("BasementHeights"))
                Values["BasementHeights"] = di.BasementHeights;
            // The drawing's slab system is used only when IsValid accepts it, for a combo field
            // that means one of its options.
            if (!string.IsNullOrWhiteSpace(di.SlabSystem) && Fields.ContainsKey("SlabSystem") && IsValid(Fields["SlabSystem"], di.SlabSystem)) {
                Values["SlabSystem"] = di.SlabSystem;
                read.Add("سقف " + di.SlabSystem);
            }
            // A concrete drawing without shear walls replaces a wall system with an intermediate moment frame.
            if (!IsSteel && di.HasShearWall == false && Fields.ContainsKey("LateralSystemX")) {
                const string Frame = "قاب خمشی بتنی متوسط";
                if ((Text("LateralSystemX") ?? "").Contains("دیوار") && IsValid(Fields["LateralSystemX"], Frame)) {
                    Values["LateralSystemX"] = Frame;
                    if (!Bool(DifferentY) && Fields.ContainsKey("LateralSystemY")) Values["LateralSystemY"] = Frame;
                }
            }
            // The note lists only what was actually read. Basement and height changes without a
            // level count add nothing.
            if (read.Count > 0)
                FromDrawing = "از نقشهٔ «" + Path.GetFileName(p.Drawing) + "» خوانده شد: " + string.Join("، ", read) + ". اگر درست نیست، می\u200Cتوانید تغییر دهید.";
        }

        /// <summary>
        /// Returns null when there is no drawing info or no difference. The form's values stay in
        /// charge, and the note only informs.
        /// </summary>
        public string DrawingMismatchNote() {
            var di = DrawingInfo;
            if (di == null) return null;
            var notes = new List<string>();
            if (!string.IsNullOrWhiteSpace(di.SlabSystem) && Fields.ContainsKey("SlabSystem")) {
                string field = Text("SlabSystem");
                if (!string.IsNullOrWhiteSpace(field) && !string.Equals(field, di.SlabSystem, StringComparison.OrdinalIgnoreCase))
                    notes.Add("در نقشه سقف «" + di.SlabSystem + "» کشیده شده اما در فرم «" + field + "» انتخاب شده است (چشمه‌های مشخص‌شده در نقشه سقف نقشه را حفظ می‌کنند و انتخاب فرم برای چشمه‌های بدون لایه و قواعد عمومی به‌کار می‌رود).");
            }
            if (di.Levels.HasValue && Fields.ContainsKey("StoryCount")) {
                int levels = (int)Math.Round(Number("StoryCount"));
                // A level count of zero or less in the form is not reported.
                if (levels > 0 && levels != di.Levels.Value)
                    notes.Add("تعداد تراز فرم (" + ChainRunner.Num(levels) + ") با نقشه (" + ChainRunner.Num(di.Levels.Value) + ") فرق دارد؛ عدد فرم ملاک ساخت مدل خواهد بود.");
            }
            if (di.Basements.HasValue && Fields.ContainsKey("BasementCount")) {
                int b = (int)Math.Round(Number("BasementCount"));
                // Basement counts are compared even at zero, so a form with 0 against a drawing
                // with 1 is reported.
                if (b != di.Basements.Value) notes.Add("تعداد زیرزمین فرم (" + ChainRunner.Num(b) + ") با نقشه (" + ChainRunner.Num(di.Basements.Value) + ") فرق دارد؛ عدد فرم ملاک است.");
            }
            return notes.Count == 0 ? null : "ℹ توجه (تفاوت فرم با نقشه — بدون توقف اجرا): " + string.Join(" ", notes);
        }

        public static bool IsValid(ControlFormField f, object value) {
            // Null values and JSON objects are never valid for any field.
            if (f == null || value == null || value is JObject) return false;
            string type = ControlFormField.NormalizeType(f.Type);
            // A list value is valid for a free-text list, or for a multi-select combo whose items are all options.
            if (value is System.Collections.IEnumerable ie && !(value is string)) {
                // List items are turned to invariant strings, and JValue items are unwrapped
                // first.
                var parts = ie.Cast<object>().Select(x => Convert.ToString(x is JValue ? ((JValue)x).Value : x, CultureInfo.InvariantCulture) ?? "").ToList();
                // Free-text lists accept any items. A combo accepts a list only when it is
                // multi-select and every item is an exact option.
                if (type == "list") return true;
                return type == "combo" && f.Multi && f.Options != null && parts.All(f.Options.Contains);
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Any field with options accepts only an exact, case-sensitive option match. Load's
            // reset check ignores case.
            if (f.Options != null && f.Options.Count > 0) return f.Options.Contains(text);
            if (type == "storyheights") {
                var rows = ETABS.Desktop.Platform.StoryHeightsInput.Parse(text);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The first row must be the "*=" row for all storeys. Later rows need names, and
                // no name may appear twice across rows. Every row needs a height within Min and
                // Max.
                return rows.Count > 0 && rows[0].All && rows.Skip(1).All(r => r.Names.Count > 0 && r.Names.All(seen.Add))
                    && rows.All(r => r.Height.HasValue && (!f.Min.HasValue || r.Height.Value >= f.Min.Value) && (!f.Max.HasValue || r.Height.Value <= f.Max.Value));
            }
            if (type == "number" || type == "slider") {
                // Persian digits are normalised and '٫' becomes '.', so "۲٫۵" parses as 2.5 and is
                // then checked against Min and Max.
                if (!double.TryParse(PluginForm.NormalizeDigits(text).Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return false;
                if (f.Min.HasValue && n < f.Min.Value) return false;
                if (f.Max.HasValue && n > f.Max.Value) return false;
            }
            // Switch values must be true, false, 1 or 0, ignoring case and surrounding spaces.
            if (type == "switch") { string low = text.Trim().ToLowerInvariant(); return low == "true" || low == "false" || low == "1" || low == "0"; }
            // Text fields, and numbers that passed the range checks, are accepted.
            return true;
        }

        // Copies saved values in; with a pack, only that pack's own fields are taken.
        void Overlay(Dictionary<string, object> saved, ControlManifest pack) {
            if (saved == null) return;
            foreach (var kv in saved) {
                // "_more:" keys and the "__controls" entry in saved files are not field values and
                // are skipped.
                if (kv.Key.StartsWith("_more:", StringComparison.Ordinal) || kv.Key == "__controls") continue;
                // With a pack, keys outside its form are ignored, so one pack's file cannot set
                // another pack's fields.
                if (pack != null && !HasKey(pack, kv.Key)) continue;
                // A saved null does not clear a value that a default or an earlier file supplied.
                if (kv.Value != null) Values[kv.Key] = kv.Value;
            }
        }

        public void Save() {
            // Runs first, so the Y system and the derived pack keys are current before anything is
            // written.
            ApplySynthetic();
            // Each pack's shown fields go to its own settings file.
            foreach (var pack in Packs) {
                string path = ControlSettingsStore.PathFor(pack.Id);
                // The existing file is read and updated in place, so keys that are not shown and
                // unknown keys survive each save.
                var prior = ReadJson(path) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in pack.Form ?? new List<ControlFormField>())
                    if (f != null && !string.IsNullOrWhiteSpace(f.Key) && !Hidden.Contains(f.Key) && Values.TryGetValue(f.Key, out var v)) prior[f.Key] = v;
                WriteJson(path, prior);
            }
            // The synthetic keys go to the plugin's own file.
            var own = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The plugin's file is rebuilt from scratch, so only these six keys are kept in it.
            foreach (string key in new[] { DifferentY, QaKg, KsKg, EngineerFa, EngineerLatin, Edition2800 })
                if (Values.TryGetValue(key, out var sv)) own[key] = sv;
            WriteJson(ControlSettingsStore.PathFor(IsSteel ? "brarovel-steel" : "brarovel"), own);
            // Failures while setting AppSettings are ignored once the files have been written.
            try {
                AppSettings.EngineerName = Text(EngineerFa) ?? "";
                AppSettings.EngineerNameLatin = Text(EngineerLatin) ?? "";
            } catch { }
        }

        /// <summary>
        /// Changes Values itself. For example, qa 2 gives 2 × 98.0665 = 196.1 kN/m², and ks 3 gives
        /// 3 × 9806.65 = 29420 kN/m³.
        /// </summary>
        public void ApplySynthetic() {
            if (!Bool(DifferentY) && Values.ContainsKey("LateralSystemX")) Values["LateralSystemY"] = Values["LateralSystemX"];
            Values["AllowableBearing"] = Math.Round(Number(QaKg) * KgCm2ToKnM2, 1);
            Values["SubgradeModulus"] = Math.Round(Number(KsKg) * KgCm3ToKnM3, 0);
            // The pack key gets the edition number (4 or 5), not the display text.
            Values["Code2800Edition"] = Code2800.Current = Edition;
        }
        /// <summary>
        /// Edition4 text gives 4, and anything else, including blank, gives 5.
        /// </summary>
        public int Edition => Text(Edition2800) == Edition4 ? 4 : 5;           // empty/unknown → 5

        // Values for one pack: its own form fields, the shared seismic ones, the synthetic ones, and the project state.
        public Dictionary<string, object> ValuesFor(ControlManifest pack, ProjectState project) {
            // Called every time, so the values returned reflect the latest synthetic inputs.
            ApplySynthetic();
            var v = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in pack.Form ?? new List<ControlFormField>()) {
                if (f == null || string.IsNullOrWhiteSpace(f.Key)) continue;
                string type = ControlFormField.NormalizeType(f.Type);
                if (type == "note" || type == "header") continue;      // prose / divider rows, never data
                // A current value wins, and the field's default fills gaps. Null values are
                // treated as missing.
                if (Values.TryGetValue(f.Key, out var cur) && cur != null) v[f.Key] = cur;
                else if (f.Default != null) v[f.Key] = f.Default;
            }
            // Set after the form loop, so it always replaces any stored text for this key with the
            // number.
            v["Code2800Edition"] = Edition;
            // Shared keys never override the pack's own form values.
            foreach (var key in SharedSeismicKeys) if (!v.ContainsKey(key) && Values.TryGetValue(key, out var sv) && sv != null) v[key] = sv;
            if (project != null) {
                // Project-derived entries override stored values, because they describe the actual
                // project.
                if (v.ContainsKey("ArchDrawing") || HasKey(pack, "ArchDrawing")) v["ArchDrawing"] = project.Drawing ?? "";
                if (HasKey(pack, "KeepTemplateSettings")) v["KeepTemplateSettings"] = project.HasUserTemplate;
                // A blank project name is filled from the project, and a name the user typed is
                // kept.
                if (HasKey(pack, "ProjectName") && string.IsNullOrWhiteSpace(Convert.ToString(v.ContainsKey("ProjectName") ? v["ProjectName"] : null)))
                    v["ProjectName"] = project.Name ?? "";
            }
            // The pack's own control forms travel as one private entry.
            if (ControlsByPack != null && ControlsByPack.TryGetValue(pack.Id, out var forms) && forms.Count > 0) v["__controls"] = forms;
            return v;
        }

        static bool HasKey(ControlManifest pack, string key) => pack.Form != null && pack.Form.Any(f => f != null && string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

        // Prefill from the values stored beside the model (_pack_values.json), whitelisted
        // against the loaded fields; returns the count filled.
        public int PrefillFromModel(string model) {
            // Any failure while reading or applying returns 0, and the values already copied stay.
            try {
                if (string.IsNullOrWhiteSpace(model)) return 0;
                // Reads "_pack_values.json" from the model's folder. A missing or unreadable file
                // fills nothing.
                var saved = ReadJson(Path.Combine(Path.GetDirectoryName(model) ?? "", "_pack_values.json"));
                if (saved == null) return 0;
                int filled = 0;
                foreach (var kv in saved) {
                    // The stored edition number becomes the combo text, for example 4 gives
                    // Edition4. Numbers of 0 or less are ignored.
                    if (string.Equals(kv.Key, "Code2800Edition", StringComparison.OrdinalIgnoreCase) && Code2800.Parse(kv.Value) > 0) {
                        Values[Edition2800] = Code2800.Parse(kv.Value) == 4 ? Edition4 : Edition5;
                        filled++;
                    }
                    else if (kv.Value != null && !kv.Key.StartsWith("_") && !Hidden.Contains(kv.Key) && Fields.ContainsKey(kv.Key) && !(kv.Value is JContainer)) {
                        // Only scalar values for loaded fields that are not hidden or
                        // underscore-prefixed are copied, and JValue wrappers are unwrapped.
                        Values[kv.Key] = kv.Value is JValue ? ((JValue)kv.Value).Value : kv.Value;
                        filled++;
                    }
                }
                // After any prefill, DifferentY is recalculated from the copied X and Y systems.
                if (filled > 0) Values[DifferentY] = !string.Equals(Text("LateralSystemX"), Text("LateralSystemY"), StringComparison.Ordinal);
                return filled;
            } catch { return 0; }
        }

        // The fields one pack's own window shows: every field on its form plus the synthetic
        // keys that belong with them.
        public HashSet<string> KeysOf(ControlManifest pack) {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pack == null || pack.Form == null) return keys;
            // A null pack or a pack without a form gives an empty set. Otherwise all form keys are
            // included, headers and notes too.
            foreach (var f in pack.Form) if (f != null && !string.IsNullOrWhiteSpace(f.Key)) keys.Add(f.Key);
            if (keys.Contains("LateralSystemY")) keys.Add(DifferentY);
            // The site context fields appear only beside Ss.
            if (keys.Contains("Ss")) { keys.Add(City); keys.Add(Province); keys.Add(Locality); }    // site context
            if (keys.Contains("Ss") || keys.Contains("ImportanceGroup") || keys.Contains("LateralSystemX")) keys.Add(Edition2800);
            // The synthetic key is added, and the pack's own bearing field stays in the set, so
            // the window must hide it using Hidden.
            if (keys.Contains("AllowableBearing")) keys.Add(QaKg);     // the pack's own bearing field is hidden here in favour of qa
            if (keys.Contains("SubgradeModulus")) keys.Add(KsKg);       // same for ks
            // The fifth step of either chain carries the title block, so the engineer names go
            // with its pack.
            if (string.Equals(pack.Id, ChainStep.All[4].PackId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pack.Id, ChainStep.SteelAll[4].PackId, StringComparison.OrdinalIgnoreCase)) {
                keys.Add(EngineerFa); keys.Add(EngineerLatin);                                     // title block
            }
            return keys;
        }

        // The packs of every step this project passes.
        public List<ControlManifest> PacksOf(ProjectState p) => p.Steps.Where(s => !s.IsBooklet).Select(s => Pack(s.PackId)).Where(x => x != null).ToList();

        /// <summary>
        /// The union of the fields of every pack in the run, plus the extra keys the run depends
        /// on.
        /// </summary>
        public HashSet<string> KeysOfRun(ProjectState p) {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pack in PacksOf(p)) keys.UnionWith(KeysOf(pack));
            // A booklet step has no pack, so its engineer-name inputs are added here.
            if (p.Steps.Any(s => s.IsBooklet)) { keys.Add(EngineerFa); keys.Add(EngineerLatin); }     // document step only
            // A run starting at the second step on a model without stored pack values also needs the first design pack's fields.
            int catalog = p.FirstIndex;
            // Only a run that starts at index 2 qualifies. Without "_pack_values.json" beside the
            // model, the step-1 pack of the same material adds its fields.
            if (catalog > 1 && catalog <= 2 && !HasPackValues(p.OwnModel))
                keys.UnionWith(KeysOf(Pack(ChainStep.ForMaterial(p.IsSteel)[1].PackId)));
            return keys;
        }

        // Warnings shown when a run starts part-way on the user's own model.
        public static List<string> EntryWarnings(ProjectState p) {
            var w = new List<string>();
            // Warnings apply only to runs on the user's own model file. Otherwise the list is
            // empty.
            if (p == null || !p.IsOwn || string.IsNullOrWhiteSpace(p.OwnModel)) return w;
            int start = p.FirstIndex;
            string dir = Path.GetDirectoryName(p.OwnModel) ?? "";
            string results = null;
            try {
                // Reads "_results/pack.json" beside the model. A missing or unreadable file leaves
                // results null.
                string path = Path.Combine(dir, "_results", "pack.json");
                if (File.Exists(path)) results = File.ReadAllText(path);
            } catch { }
            // The model counts as designed when the results text mentions any of the design,
            // foundation or drawing pack ids, matched as substrings ignoring case.
            bool designed = results != null && new[] { "pack.designcheck", "pack.steeldesign", "pack.foundation", "pack.drawings", "pack.steeldrawings" }
                .Any(k => results.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
            if (start <= 2) {
                try {
                    string text = Path.ChangeExtension(p.OwnModel, ".$et");
                    // Looks in the model's ".$et" text export for a LOADPATTERN of type Seismic.
                    // If that file is missing, no warning is given.
                    if (File.Exists(text) && !Regex.IsMatch(File.ReadAllText(text), "LOADPATTERN\\s+\"[^\"]*\"\\s+TYPE\\s+\"Seismic\"", RegexOptions.IgnoreCase))
                        w.Add("در این مدل الگوی بار زلزله پیدا نشد؛ کنترل\u200Cهای دوره، Aj و ρ و طراحی بدون آن ممکن نیست. اگر مدل بار زلزله دارد، این پیام را نادیده بگیرید.");
                } catch { }
            }
            // Starting at step 2 with no results file means the pre-design checks never ran here.
            if (start == 2 && results == null)
                w.Add("کنترل\u200Cهای پیش از طراحی روی این مدل با برنامه اجرا نشده است. «طراحی و کنترل\u200Cها» دوره و Aj را خودش دوباره می\u200Cسنجد و ρ را در پایان.");
            if (start == 3 && !designed)
                w.Add("این مدل با برنامه طراحی نشده است. پی با واکنش\u200Cهای همین مقطع\u200Cها حساب می\u200Cشود؛ اگر بعداً مقطع\u200Cها عوض شوند، پی را دوباره اجرا کنید.");
            if (start == 4 && !designed)
                w.Add("این مدل با برنامه طراحی نشده است. میلگرد نقشه\u200Cها از طراحی ایتبس می\u200Cآید؛ اگر طراحی ایتبس روی مدل اجرا نشده، از «طراحی و کنترل\u200Cها» شروع کنید.");
            // The foundation file is checked only for runs starting at step 4. The value 1 used
            // otherwise gives no warning.
            int foundation = start == 4 ? FoundationModelWhere(p.OwnModel) : 1;
            if (foundation == 0)
                w.Add("نقشهٔ پی از فایل SAFE «طراحی پی» (\u200E…-FND.FDB\u200E) کشیده می\u200Cشود. اگر پی را با برنامه طراحی نکرده\u200Cاید، فایل SAFE را در تنظیمات زیر بدهید یا از «پی» شروع کنید.");
            else if (foundation == 2)
                w.Add("فایل SAFE پی کنار این مدل نیست؛ نقشه\u200Cها پی را با نام فایل مدل در اجراهای قبلی برنامه پیدا می\u200Cکنند. اگر پروژهٔ دیگری مدلی با همین نام دارد، ممکن است پی آن را بگیرند — فایل SAFE را در تنظیمات زیر بدهید یا از «پی» شروع کنید.");
            return w;
        }

        // 1 = foundation model beside the model, 2 = only in earlier runs, 0 = not found.
        static int FoundationModelWhere(string model) {
            try {
                // The foundation file name is the model name plus "-FND.FDB", for example
                // "tower.EDB" gives "tower-FND.FDB".
                string name = Path.GetFileNameWithoutExtension(model) + "-FND.FDB";
                if (File.Exists(Path.Combine(Path.GetDirectoryName(model) ?? "", name))) return 1;
                // Searches both run roots recursively, and any file with that name counts,
                // whichever project it came from.
                foreach (string root in new[] { AppBrand.RunsRoot, AppBrand.LegacyRunsRoot })
                    if (Directory.Exists(root) && Directory.EnumerateFiles(root, name, SearchOption.AllDirectories).Any()) return 2;
            } catch { }
            // Also the result when any file system error occurs.
            return 0;
        }

        /// <summary>
        /// Only checks that "_pack_values.json" exists beside the model. Errors count as false.
        /// </summary>
        public static bool HasPackValues(string model) {
            try { return !string.IsNullOrWhiteSpace(model) && File.Exists(Path.Combine(Path.GetDirectoryName(model) ?? "", "_pack_values.json")); }
            catch { return false; }
        }

        /// <summary>
        /// Only looks through loaded packs, ignoring case. Unknown ids give null.
        /// </summary>
        public ControlManifest Pack(string id) => Packs.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        // Fields neither in level 1 nor in any level-2 section (and not hidden or synthetic).
        public List<string> Unplaced() {
            var placed = new HashSet<string>(Level1, StringComparer.OrdinalIgnoreCase);
            foreach (var section in Level2) placed.UnionWith(section.Keys);
            // Keys starting with "_" are left out, so synthetic fields never show up as unplaced.
            return Fields.Keys.Where(k => !placed.Contains(k) && !Hidden.Contains(k) && !k.StartsWith("_")).ToList();
        }

        /// <summary>
        /// Standard gravity: 1 kg/cm² = 9.80665 N / 1e-4 m² = 98.0665 kN/m², and 1 kg/cm³ = 9806.65
        /// kN/m³.
        /// </summary>
        const double KgCm2ToKnM2 = 98.0665, KgCm3ToKnM3 = 9806.65;

        /// <summary>
        /// Rounds to the nearest storey. A missing or unparsable count gives 0.
        /// </summary>
        public int Stories => (int)Math.Round(Number("StoryCount"));

        /// <summary>
        /// Blank parts are dropped, so Join(null, "x") gives "x" and all-blank input gives "".
        /// </summary>
        static string Join(params string[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        static string FirstWord(string s) => FirstWords(s, 1);
        static string FirstWords(string s, int n) {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Text is cut at the first '—', '(' or '،' before words are taken. For example, "Zone
            // 2 (high)" with n = 1 gives "Zone". Asking for fewer than one word still gives one.
            var head = s.Split(new[] { '—', '(', '،' }, 2)[0].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", head.Take(Math.Max(n, 1)));
        }

        /// <summary>
        /// A missing file, a read or parse failure, or a JSON null all give null. Nested objects
        /// stay Json.NET tokens.
        /// </summary>
        static Dictionary<string, object> ReadJson(string path) {
            try { if (!File.Exists(path)) return null;
                  var d = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                  // The result is copied into a case-insensitive dictionary, so lookups match the
                  // other dictionaries here.
                  return d == null ? null : new Dictionary<string, object>(d, StringComparer.OrdinalIgnoreCase); }
            catch { return null; }
        }
        static void WriteJson(string path, Dictionary<string, object> values) {
            // Creates the folder if needed and writes indented UTF-8 JSON. Write errors are
            // ignored, so Save reports nothing.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented), System.Text.Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Values are converted with invariant culture and trimmed. Missing, null or blank values
        /// give null, never an empty string.
        /// </summary>
        public string Text(string key) => Values.TryGetValue(key, out var v) && v != null ? (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim() is var s && s != "" ? s : null : null;
        /// <summary>
        /// Only "true" (any case) or "1" counts as on. Anything else, including missing, is false.
        /// </summary>
        public bool Bool(string key) { var s = Text(key); return s != null && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1"); }
        /// <summary>
        /// Persian digits are normalised, and both '٫' and ',' become '.', so "2,5" gives 2.5.
        /// Missing or unparsable text gives 0.
        /// </summary>
        public double Number(string key) { var s = Text(key); if (s == null) return 0; s = PluginForm.NormalizeDigits(s).Replace('٫', '.').Replace(',', '.'); return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0; }
    }
}
