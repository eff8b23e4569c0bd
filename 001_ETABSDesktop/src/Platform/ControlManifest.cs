using System;
using System.Collections.Generic;
using System.Linq;
using ETABS.Desktop.Services;
using Newtonsoft.Json;

namespace ETABS.Desktop.Platform
{
    /// <summary>One control (or a pack of controls) as its manifest.json describes it.</summary>
    public class ControlManifest
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Icon { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public int? Order { get; set; }
        public string Country { get; set; }
        public string Host { get; set; }
        public bool Hidden { get; set; }
        public string ViewType { get; set; }
        public string FileLabel { get; set; }
        public string RunLabel { get; set; }
        public int FormColumns { get; set; }
        public double Price { get; set; }
        public string AuthorHwid { get; set; }
        public string RootHwid { get; set; }
        [JsonProperty("max_run_minutes")]
        public double MaxRunMinutes { get; set; }
        public List<ControlFormField> Form { get; set; }
        public PackSpec Pack { get; set; }

        /// <summary>Set by the registry: the folder the manifest was read from.</summary>
        [JsonIgnore] public string SourceFolder { get; set; }
        [JsonIgnore] public bool IsBuiltIn { get; set; }

        [JsonIgnore] public bool IsPack { get { return Pack != null; } }

        /// <summary>Fills what a short manifest leaves out: key, title, host, form and step lists.</summary>
        public void ApplyDefaults()
        {
            Id = string.IsNullOrWhiteSpace(Id) ? (Key ?? "").Trim() : Id.Trim();
            if (string.IsNullOrWhiteSpace(Key)) Key = Id;
            if (string.IsNullOrWhiteSpace(Title)) Title = Key;
            if (string.IsNullOrWhiteSpace(Host)) Host = "etabs";
            if (FormColumns < 1) FormColumns = 1;
            if (Form == null) Form = new List<ControlFormField>();
            Form.RemoveAll(f => f == null);
            foreach (var f in Form) f.Type = ControlFormField.NormalizeType(f.Type);
            if (Pack != null && Pack.Steps == null) Pack.Steps = new List<PackStep>();
        }

        /// <summary>Null when the manifest can be listed, else what is wrong with it.</summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(Id)) return Lang.T("manifest.err.noid");
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Form ?? new List<ControlFormField>())
            {
                if (f.Type == "header") continue;
                if (string.IsNullOrWhiteSpace(f.Key)) return Lang.T("manifest.err.fieldkey", f.Title ?? "");
                if (!keys.Add(f.Key.Trim())) return Lang.T("manifest.err.dupkey", f.Key);
            }
            if (IsPack)
            {
                if (Pack.Steps.Count == 0) return Lang.T("manifest.err.nosteps");
                if (Pack.Steps.Any(s => s == null || string.IsNullOrWhiteSpace(s.ControlId)))
                    return Lang.T("manifest.err.stepid");
            }
            return null;
        }

        /// <summary>Null when every step of the pack is an installed control, else which are missing.</summary>
        public string PackReadiness()
        {
            if (!IsPack) return Lang.T("pack.err.notpack");
            var missing = Pack.Steps.Where(s => PackStore.LoadStep(this, s) == null)
                .Select(s => s.Title ?? s.ControlId).ToList();
            return missing.Count == 0 ? null : Lang.T("pack.err.unready") + string.Join("، ", missing);
        }
    }

    public class ControlFormField
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public object Default { get; set; }
        public string Title { get; set; }
        public string Hint { get; set; }
        public string Unit { get; set; }
        public string Group { get; set; }
        public List<string> Options { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public bool Multi { get; set; }
        public bool Required { get; set; }
        /// <summary>"Key=Value": the field shows only while that field has that value.</summary>
        public string ShowIf { get; set; }
        public string Side { get; set; }
        public string Image { get; set; }
        public string ImageTitle { get; set; }

        /// <summary>The field kinds the form knows: text, number, bool, select, header; spelling variants fold into these.</summary>
        public static string NormalizeType(string type)
        {
            var t = (type ?? "").Trim().ToLowerInvariant();
            switch (t)
            {
                case "": case "string": case "str": return "text";
                case "int": case "integer": case "double": case "float": case "numeric": return "number";
                case "boolean": case "check": case "checkbox": return "bool";
                case "combo": case "choice": case "list": case "dropdown": return "select";
                case "title": case "section": case "group": return "header";
                default: return t;
            }
        }
    }

    public class PackSpec
    {
        public List<PackStep> Steps { get; set; }
        public PackRoundsSpec Rounds { get; set; }
        public bool StopsOnFail { get; set; }
        public double Markup { get; set; }
        public List<PackIngredient> Ingredients { get; set; }
    }

    public class PackStep
    {
        public string ControlId { get; set; }
        public string Title { get; set; }
        /// <summary>A side step runs on the model without handing its result on.</summary>
        public bool Side { get; set; }
        public Dictionary<string, object> Settings { get; set; }
        public Dictionary<string, object> FirstRoundSettings { get; set; }
        public bool Final { get; set; }
        /// <summary>When a later round runs the step: once, loads, dims (default), rebar, stirrups.</summary>
        public string Runs { get; set; }
        public bool Building { get; set; }
        /// <summary>A pack form key whose false value turns the step off.</summary>
        public string EnabledBy { get; set; }
    }

    public class PackRoundsSpec
    {
        public int Max { get; set; }
        public double LoadShiftPercent { get; set; }
        public int TailMembers { get; set; }
    }

    public class PackIngredient
    {
        public double Price { get; set; }
        public string AuthorHwid { get; set; }
    }
}
