using System;
using System.Collections.Generic;
using System.Linq;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Services
{
    /// <summary>
    /// The settings of a pack's controls on the settings page: per control, the fields the engineer
    /// answers (required or without a default first, the rest under "more"), and those the pack sets
    /// itself or a former step of the chain hands on.
    /// </summary>
    public static class PackControlSettings
    {
        /// <summary>A field's name as a person reads it, with its unit.</summary>
        public static string Label(ControlFormField f)
        {
            if (f == null) return "";
            var title = string.IsNullOrWhiteSpace(f.Title) ? f.Key : f.Title;
            return string.IsNullOrWhiteSpace(f.Unit) ? title : title + " (" + f.Unit + ")";
        }

        /// <summary>Every key the pack and its controls ask for, so a later pack does not ask again.</summary>
        public static List<string> KeysLeftFor(ControlManifest pack)
        {
            var keys = (pack.Form ?? new List<ControlFormField>()).Where(f => f != null && f.Key != null).Select(f => f.Key).ToList();
            foreach (var block in Classify(pack, null, null, null))
                keys.AddRange(block.TopFields.Concat(block.MoreFields).Select(f => f.Key));
            return keys;
        }

        /// <summary>
        /// One block per installed step control. Keys the pack's own form holds (owned) or an earlier pack
        /// already showed (taken) are left out; those in preset are treated as set by the pack.
        /// </summary>
        public static List<ControlBlock> Classify(ControlManifest pack, ISet<string> owned, IDictionary<string, object> preset, ISet<string> taken)
        {
            var blocks = new List<ControlBlock>();
            if (pack == null || !pack.IsPack) return blocks;
            foreach (var step in pack.Pack.Steps)
            {
                var m = PackStore.LoadStep(pack, step);
                if (m == null || blocks.Any(b => string.Equals(b.Id, m.Id, StringComparison.OrdinalIgnoreCase))) continue;
                var block = new ControlBlock { Id = m.Id, Title = step.Title ?? m.Title, Manifest = m };
                foreach (var f in m.Form ?? new List<ControlFormField>())
                {
                    if (f == null || string.IsNullOrWhiteSpace(f.Key)) continue;
                    if ((owned != null && owned.Contains(f.Key)) || (taken != null && taken.Contains(f.Key))) continue;
                    if ((step.Settings != null && step.Settings.ContainsKey(f.Key)) || (preset != null && preset.ContainsKey(f.Key))) block.ByPack.Add(Label(f));
                    else if (PackSettingsLayout.Computed.Contains(f.Key)) block.FromChain.Add(Label(f));
                    else if (f.Required || f.Default == null) block.TopFields.Add(f);
                    else block.MoreFields.Add(f);
                }
                blocks.Add(block);
            }
            return blocks;
        }

        /// <summary>One control's settings; its forms are built the first time its folder opens.</summary>
        public class ControlBlock
        {
            public string Id;
            public string Title;
            public ControlManifest Manifest;
            public readonly List<ControlFormField> TopFields = new List<ControlFormField>();
            public readonly List<ControlFormField> MoreFields = new List<ControlFormField>();
            public readonly List<string> ByPack = new List<string>();
            public readonly List<string> FromChain = new List<string>();
            public PluginForm Top, More;
            public bool Built;

            /// <summary>Forms with the values remembered for this model (or the defaults); outer reads other forms' fields.</summary>
            public void Build(Func<string, string> outer, Action changed, string modelKey)
            {
                if (Built) return;
                Built = true;
                var remembered = ControlSettingsStore.Remembered(Manifest, modelKey);
                Top = Make(TopFields, outer, changed, remembered);
                More = Make(MoreFields, outer, changed, remembered);
            }

            private PluginForm Make(List<ControlFormField> fields, Func<string, string> outer, Action changed, Dictionary<string, object> values)
            {
                if (fields.Count == 0) return null;
                var form = new PluginForm(fields, 1, Manifest.SourceFolder) { OuterValue = outer };
                form.SetValues(values);
                form.Changed = changed;
                return form;
            }

            public void Reevaluate()
            {
                if (Top != null) Top.Reevaluate();
                if (More != null) More.Reevaluate();
            }

            /// <summary>Null when both forms are acceptable, else what is wrong, under the control's title.</summary>
            public string Validate()
            {
                var problems = new[] { Top, More }.Where(f => f != null).Select(f => f.Validate()).Where(p => p != null).ToList();
                return problems.Count == 0 ? null : Title + ": " + string.Join(Environment.NewLine, problems);
            }

            public Dictionary<string, object> Values()
            {
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in new[] { Top, More }.Where(x => x != null))
                    foreach (var kv in f.GetValues()) all[kv.Key] = kv.Value;
                return all;
            }
        }
    }
}
