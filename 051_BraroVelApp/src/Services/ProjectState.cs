using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    /// <summary>One step of the unified chain. The first five are framework packs;
    /// the last one (the handbook) is our own — it merges their records, it is not a pack.</summary>
    public class ChainStep
    {
        /// <summary>
        /// These values must equal each step's position in both arrays, because code indexes All by
        /// them and compares them with Index.
        /// </summary>
        public const int Model = 0, Analysis = 1, Design = 2, Foundation = 3, Drawings = 4, Booklet = 5;

        public int Index;
        public string PackId;
        public string Short;
        public string Title;

        // The handbook is the only step without a pack.
        public bool IsBooklet { get { return PackId == null; } }

        /// <summary>The single definition of which chain a material runs.</summary>
        public static ChainStep[] ForMaterial(bool isSteel)
        {
            // Both chains have six steps at the same indexes, so the index ranges below apply to
            // either one.
            return isSteel ? SteelAll : All;
        }

        /// <summary>Rough clock estimate for this step, which grows with the floors.</summary>
        public double EstimateMinutes(int stories)
        {
            // The stories are floored at 2. Ten stories give the design step 35 × 10 = 350
            // minutes, and 0 or 1 story gives 70.
            if (Index == Model) return 4.0 + 0.8 * System.Math.Max(2, stories);
            if (Index == Analysis) return 3.0 + 0.7 * System.Math.Max(2, stories);
            if (Index == Design) return 35.0 * System.Math.Max(2, stories);
            if (Index == Foundation) return 20.0 + 1.5 * System.Math.Max(2, stories);
            if (Index == Drawings) return 15.0 + 1.2 * System.Math.Max(2, stories);
            return 5.0;
        }

        /// <summary>The step a pack id belongs to, looked up in both chains.</summary>
        public static ChainStep ByPack(string packId)
        {
            // The foundation pack sits in both chains. The concrete entry is found first, and it
            // has the same index. An unknown or null id returns null.
            return All.Concat(SteelAll).FirstOrDefault(s => s.PackId != null && string.Equals(s.PackId, packId, System.StringComparison.OrdinalIgnoreCase));
        }

        public static readonly ChainStep[] All = new[]
        {
            new ChainStep { Index = 0, PackId = "eldafen.pack.modelcheck",    Short = "ساخت مدل",            Title = "ساخت مدل در ایتبس" },
            new ChainStep { Index = 1, PackId = "eldafen.pack.analysischeck", Short = "کنترل‌های تحلیل",     Title = "کنترل‌های تحلیل (دوره، Aj، ρ)" },
            new ChainStep { Index = 2, PackId = "eldafen.pack.designcheck",   Short = "طراحی و کنترل",        Title = "طراحی و کنترل‌ها" },
            new ChainStep { Index = 3, PackId = "eldafen.pack.foundation",    Short = "پی",                  Title = "پی و دیوار حائل" },
            new ChainStep { Index = 4, PackId = "eldafen.pack.drawings",      Short = "نقشه‌های اجرایی",      Title = "نقشه‌های اجرایی" },
            new ChainStep { Index = 5, PackId = null,                           Short = "دفترچه",               Title = "دفترچهٔ محاسبات" },
        };

        // The steel chain keeps the same order and shares the foundation pack and the handbook.
        public static readonly ChainStep[] SteelAll = new[]
        {
            new ChainStep { Index = 0, PackId = "eldafen.pack.steelmodel",    Short = "ساخت مدل فولادی",     Title = "ساخت مدل فولادی در ایتبس" },
            new ChainStep { Index = 1, PackId = "eldafen.pack.steelanalysis", Short = "تحلیل فولادی",         Title = "کنترل‌های تحلیل فولادی (دوره، Aj، ρ، پایداری)" },
            new ChainStep { Index = 2, PackId = "eldafen.pack.steeldesign",   Short = "طراحی فولادی",         Title = "طراحی و کنترل‌های فولادی (۲۸۰۰ و مبحث ۱۰)" },
            new ChainStep { Index = 3, PackId = "eldafen.pack.foundation",    Short = "پی",                  Title = "پی و دیوار حائل" },
            new ChainStep { Index = 4, PackId = "eldafen.pack.steeldrawings", Short = "اتصالات و نقشه‌های فولادی", Title = "طراحی اتصالات و نقشه‌های اجرایی فولادی" },
            new ChainStep { Index = 5, PackId = null,                           Short = "دفترچه",               Title = "دفترچهٔ محاسبات" },
        };
    }

    /// <summary>Everything that has to survive a restart. One file per project folder.</summary>
    public class ProjectState
    {
        public const int CurrentSchema = 2;

        public string Id { get; set; }
        public string Name { get; set; }
        public string Drawing { get; set; }
        public bool IsSample { get; set; }

        // all = every step in order; single = one step on its own
        public string Mode { get; set; }
        public bool Fast { get; set; }

        /// <summary>1 = before the analysis step existed — the records after the model step kept their
        /// old index and are shifted up once on load.</summary>
        public int Schema { get; set; }
        /// <summary>Absolute path of the model the user handed in ("پروژه دارم").</summary>
        public string OwnModel { get; set; }

        /// <summary>The packaged copy of a user model.</summary>
        public string PackagedModel { get; set; }
        /// <summary>Path to the user's own template, copied into the project's template folder
        /// under a Latin name the moment they pick the file.</summary>
        public string UserTemplate { get; set; }
        public string UserTemplateName { get; set; }
        [JsonIgnore] public bool HasUserTemplate { get { return !string.IsNullOrWhiteSpace(UserTemplate); } }

        /// <summary>Copies the picked file under a Latin name, plus its ".$et" sidecar when there is one.</summary>
        public void UseUserTemplate(string source)
        {
            var dir = Path.Combine(Folder, "template");
            // The whole folder is wiped first, so it holds only the latest template. A previous
            // template is deleted even if the copy below then fails.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // The copy is always saved as .EDB under the Latin form of the source name.
            var target = Path.Combine(dir, LatinName(Path.GetFileNameWithoutExtension(source)) + ".EDB");
            CopyShared(source, target);
            var side = Path.ChangeExtension(source, ".$et");
            // The sidecar gets the same base name as the copied model.
            if (File.Exists(side)) CopyShared(side, Path.ChangeExtension(target, ".$et"));
            UserTemplate = target;
            UserTemplateName = Path.GetFileName(source);
        }
        public void ClearUserTemplate()
        {
            try { var dir = Path.Combine(Folder, "template"); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
            // The fields are cleared even when the folder could not be deleted.
            UserTemplate = null; UserTemplateName = null;
        }

        // ETABS can hold its own file open while we copy it — open the source with full sharing.
        private static void CopyShared(string source, string target)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
                input.CopyTo(output);
        }
        public int? OnlyStep { get; set; }
        [JsonIgnore] public bool IsSingle { get { return OnlyStep.HasValue; } }

        /// <summary>"Start from a step and continue to the end". A project has this or OnlyStep — never both.</summary>
        public int? StartStep { get; set; }
        /// <summary>"Only through step N" — a project that must stop after that step.</summary>
        public int? StopAfter { get; set; }
        [JsonIgnore] public bool IsOwn { get { return IsSingle || StartStep.HasValue; } }
        [JsonIgnore] public int FirstIndex { get { return IsSingle ? OnlyStep.Value : (StartStep ?? 0); } }
        /// <summary>
        /// All.Length is used for both chains, which is valid only while the steel chain has the
        /// same length.
        /// </summary>
        [JsonIgnore] public int LastIndex { get { return IsSingle ? OnlyStep.Value : (StopAfter ?? ChainStep.All.Length - 1); } }

        /// <summary>Which chain — stored in the state so it stays what the user confirmed.</summary>
        public bool IsSteel { get; set; }

        /// <summary>The steps of this project's chain between FirstIndex and LastIndex.</summary>
        [JsonIgnore] public ChainStep[] Steps
        {
            get { return ChainStep.ForMaterial(IsSteel).Where(s => s.Index >= FirstIndex && s.Index <= LastIndex).ToArray(); }
        }
        /// <summary>
        /// The booklet step is excluded because it has no pack.
        /// </summary>
        [JsonIgnore] public int PackCount { get { return Steps.Count(s => !s.IsBooklet); } }

        // Building geometry and systems.
        public int Stories { get; set; }
        public int? Basements { get; set; }
        public string SystemX { get; set; }
        public string SystemY { get; set; }
        public string StoryHeights { get; set; }
        public string BasementHeights { get; set; }
        /// <summary>The project's site id, made once and then kept.</summary>
        public string SiteId { get; set; }
        public string EnsureSiteId()
        {
            if (string.IsNullOrWhiteSpace(SiteId))
                SiteId = System.Guid.NewGuid().ToString("D");
            return SiteId;
        }
        public string City { get; set; }
        public string Province { get; set; }
        public string Locality { get; set; }
        public string SsSource { get; set; }
        public string SnowSource { get; set; }
        public string SiteNote { get; set; }

        public string ChainRun { get; set; }

        /// <summary>One id per production run. A run that starts over a finished project gets a
        /// new id; otherwise the existing id is reused.</summary>
        public string EnsureChainRun(int from)
        {
            // A run counts as fresh only when it begins at or before the project's first step and
            // every step in range already has a record. Such a run always gets a new id.
            bool fresh = from <= FirstIndex && Finished;
            if (string.IsNullOrWhiteSpace(ChainRun) || fresh)
                ChainRun = !fresh && string.IsNullOrWhiteSpace(ChainRun) && Done.Count > 0
                    ? EnsureSiteId()
                    : System.Guid.NewGuid().ToString("N");
            return ChainRun;
        }
        public System.DateTime CreatedAt { get; set; }
        public System.DateTime UpdatedAt { get; set; }
        public List<StepRecord> Done { get; set; }

        public string BookletWord { get; set; }
        public string BookletPdf { get; set; }
        public string OutputsFolder { get; set; }
        public string LastProblem { get; set; }

        /// <summary>
        /// Deserialization overwrites these defaults with whatever the file holds.
        /// </summary>
        public ProjectState() { Done = new List<StepRecord>(); Mode = "all"; }

        /// <summary>The first step that has not recorded a pass yet — where a resumed run starts.</summary>
        [JsonIgnore] public int NextIndex
        {
            get
            {
                int from = FirstIndex;
                var mine = Done.Where(d => d.Index >= from).ToList();
                int next = mine.Count == 0 ? from : mine.Max(d => d.Index) + 1;
                // An index past LastIndex maps to ChainStep.All.Length, the value Finished tests
                // for. For example, with FirstIndex 2, LastIndex 3 and records at 2 and 3, next is
                // 4, which is past 3, so this returns 6. Only the highest recorded index counts,
                // so a gap below it is not revisited.
                return next <= LastIndex ? next : ChainStep.All.Length;
            }
        }
        [JsonIgnore] public bool Finished { get { return NextIndex >= ChainStep.All.Length; } }

        /// <summary>Where this project's files live.</summary>
        [JsonIgnore] public string Folder { get { return Path.Combine(AppPaths.Projects, Id); } }

        public StepRecord Record(int index)
        {
            return Done.FirstOrDefault(d => d.Index == index);
        }

        /// <summary>The model a given step reads. Each step consumes the model written by the
        /// step before it in this project — except the first step of a project the user
        /// already has, which consumes that model.</summary>
        public string InputModelFor(int index)
        {
            // This is checked before the switch, so a user's model replaces whatever that step
            // would normally read.
            if (IsOwn && index == FirstIndex) return OwnModel;
            switch (index)
            {
                case ChainStep.Model:
                    return HasUserTemplate ? UserTemplate : AppPaths.TemplateModel;
                case ChainStep.Analysis:
                    return ModelOf(ChainStep.Model);
                case ChainStep.Design:
                    return ModelOf(ChainStep.Analysis);
                default:
                    // Every step after the design reads the design step's model.
                    string d = ModelOf(ChainStep.Design);
                    // A project that starts after the design step has no design record, so its own
                    // model stands in. A chain that runs from the start gets null until the design
                    // step has recorded a model.
                    return d ?? (IsOwn && FirstIndex > ChainStep.Design ? OwnModel : null);
            }
        }
        private string ModelOf(int index) { var d = Record(index); return d == null ? null : d.Model; }

        /// <summary>Forget every step from this one on, so a resumed run re-executes them.</summary>
        public void ResetFrom(int index)
        {
            // Both the record at this index and every later one are removed.
            Done.RemoveAll(d => d.Index >= index);
            // the handbook merges the packs before it, so any earlier step invalidates it
            if (index <= ChainStep.Booklet) { BookletWord = null; BookletPdf = null; }
        }

        /// <summary>Folder name on the drive: Latin letters, digits, '-' and '_' only. The Persian
        /// name stays in state.json.</summary>
        public static string LatinName(string name)
        {
            var valid = new StringBuilder();
            foreach (char c in name ?? "")
                valid.Append(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c=='-' || c=='_' ? c : '_');
            // Runs of '_' collapse into one and the ends are trimmed. For example, "My Tower 2!"
            // becomes "My_Tower_2", and a name with no Latin letters becomes "project".
            string cleaned = System.Text.RegularExpressions.Regex.Replace(valid.ToString(), "_+", "_").Trim('_', '-');
            return cleaned.Length == 0 ? "project" : cleaned;
        }

        public static ProjectState Create(string name, string drawing, bool sample)
        {
            var drive = LatinName(name);
            return new ProjectState
            {
                Id = System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + drive,
                Name = name, Drawing = drawing, IsSample = sample, Schema = CurrentSchema,
                CreatedAt = System.DateTime.Now, UpdatedAt = System.DateTime.Now,
            };
        }

        /// <summary>A project the user already has. Its input is the absolute path of the model
        /// he picked; it runs either that one step or from it to the end.</summary>
        public static ProjectState CreateOwn(string model, int index, bool toEnd = false)
        {
            var s = Create(Path.GetFileNameWithoutExtension(model), null, false);
            s.OwnModel = model;
            // Asking to run to the end from the last step falls back to single mode, since nothing
            // follows it.
            if (toEnd && index < ChainStep.All.Length - 1) { s.StartStep = index; s.Mode = "all"; }
            else { s.OnlyStep = index; s.Mode = "single"; }
            return s;
        }

        /// <summary>Brings records saved before the analysis step existed up to the current schema:
        /// every later record moves up one, and the model step's record is copied as the analysis step.</summary>
        private void Migrate()
        {
            // A file with no Schema field deserializes to 0 and is migrated too. The new Schema is
            // only in memory until the next Save, and this check stops a second shift.
            if (Schema >= CurrentSchema) return;
            var saved = Done.ToList();
            Done.Clear();
            foreach (var past in saved)
            {
                // The model record is kept and its copy is added right after it. Old records 0, 1,
                // 2 become 0, 1 (a copy of 0), 2 and 3, so an ascending list stays ascending.
                if (past.Index >= ChainStep.Analysis) { past.Index++; Done.Add(past); continue; }
                Done.Add(past);
                Done.Add(new StepRecord
                {
                    Index = ChainStep.Analysis, PackId = ChainStep.All[ChainStep.Analysis].PackId,
                    AllPassed = past.AllPassed, Passed = past.Passed, Total = past.Total,
                    OutputFolder = past.OutputFolder, Model = past.Model, Summary = past.Summary,
                    Minutes = 0, FinishedAt = past.FinishedAt
                });
            }
            if (OnlyStep >= ChainStep.Analysis) OnlyStep++;
            if (StartStep >= ChainStep.Analysis) StartStep++;
            if (StopAfter >= ChainStep.Analysis) StopAfter++;
            Schema = CurrentSchema;
        }

        /// <summary>Write to a temp file first, then move it over state.json, so a reader never
        /// sees an empty or half-written file.</summary>
        public void Save()
        {
            // The time is stamped before serializing, so it goes into the file.
            UpdatedAt = System.DateTime.Now;
            Directory.CreateDirectory(Folder);
            var final = Path.Combine(Folder, "state.json");
            var temp = final + ".tmp";
            // The output is UTF-8 with no byte-order mark. A .tmp left behind by an interrupted
            // save is overwritten here.
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
        }

        /// <summary>The most recently worked-on project that has NOT finished — what the
        /// launcher offers to continue. Null when there is none to offer.</summary>
        public static ProjectState LatestUnfinished()
        {
            try
            {
                if (!Directory.Exists(AppPaths.Projects)) return null;
                return Directory.GetDirectories(AppPaths.Projects)
                    .Select(d => Load(Path.Combine(d, "state.json")))
                    .Where(s => s != null && s.Done.Count > 0 && !s.Finished)
                    .OrderByDescending(s => s.UpdatedAt).FirstOrDefault();
            }
            catch { return null; }
        }

        public static ProjectState Load(string file)
        {
            try
            {
                if (!File.Exists(file)) return null;
                var s = JsonConvert.DeserializeObject<ProjectState>(File.ReadAllText(file, Encoding.UTF8));
                // Old records are shifted only in memory when loaded. The file keeps the old
                // layout until Save runs.
                if (s != null) s.Migrate();
                return s;
            }
            catch { return null; }
        }

        public class StepRecord
        {
            public int Index { get; set; }
            public string PackId { get; set; }

            public bool AllPassed { get; set; }
            public int Passed { get; set; }
            public int Total { get; set; }
            /// <summary>Control names the pack itself did not apply to.</summary>
            public List<string> NotApplicable { get; set; }
            public string OutputFolder { get; set; }
            /// <summary>The model THIS step wrote — the next step's input.</summary>
            public string Model { get; set; }
            /// <summary>e.g. "13 از 13 کنترل گذشت" — shown as-is, never reworded.</summary>
            public string Summary { get; set; }
            public double Minutes { get; set; }
            public System.DateTime FinishedAt { get; set; }
        }
    }
}
