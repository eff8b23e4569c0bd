using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// Keeps the values a bundle run produced (as opposed to what the user typed in the step
    /// form), so a report can be printed again later without running the analysis chain again.
    ///
    /// Layout inside the run folder:
    ///     _results\pack.json          run info + pack-level values
    ///     _results\NN-<controlId>.json step results, in run order
    /// </summary>
    public static class BookletResults
    {
        public const string FolderName = "_results";
        public const string PackFile = "pack.json";

        /// <summary>
        /// sharedFolder is the one-folder-per-pack location every step was told to write into.
        /// Paths inside the saved results that point at it are re-pointed at the run folder.
        /// </summary>
        public static void Save(
            ControlManifest pack,
            PackRunResult outcome,
            IDictionary<string, object> formValues,
            string sharedFolder)
        {
            try
            {
                if (outcome == null || string.IsNullOrWhiteSpace(outcome.OutputFolder)) return;
                if (!Directory.Exists(outcome.OutputFolder)) return;

                var dir = Path.Combine(outcome.OutputFolder, FolderName);
                Directory.CreateDirectory(dir);

                var steps = new List<object>();
                for (int i = 0; i < outcome.Steps.Count; i++)
                {
                    var s = outcome.Steps[i];
                    var file = string.Format("{0:00}-{1}.json", i + 1, Safe(s.ControlId));
                    steps.Add(new
                    {
                        Index = i + 1,
                        ControlId = s.ControlId,
                        Title = s.Title,
                        Ran = s.Ran,
                        Passed = s.Passed,
                        Summary = s.Summary,
                        File = file,
                    });

                    if (s.Result == null) continue;
                    var json = JsonConvert.SerializeObject(
                        new { Index = i + 1, ControlId = s.ControlId, Title = s.Title, Ran = s.Ran, Result = s.Result },
                        Formatting.Indented);
                    json = Relocate(json, sharedFolder, outcome.OutputFolder);
                    // A control may report into its own folder rather than the shared pack folder.
                    json = Relocate(json, s.Result.OutputFolder, outcome.OutputFolder);
                    File.WriteAllText(Path.Combine(dir, file), json, new System.Text.UTF8Encoding(false));
                }

                // Values of the pack form.
                var vars = new List<object>();
                if (pack != null && pack.Form != null && formValues != null)
                {
                    foreach (var f in pack.Form)
                    {
                        object v;
                        if (f != null && !string.IsNullOrWhiteSpace(f.Key)
                            && formValues.TryGetValue(f.Key, out v))
                            vars.Add(new { Key = f.Key, Title = f.Title, Unit = f.Unit, Group = f.Group, Type = f.Type, Value = v });
                    }
                }
                else if (formValues != null)
                {
                    foreach (var kv in formValues)
                        vars.Add(new { Key = kv.Key, Title = kv.Key, Value = kv.Value });
                }

                var packJson = JsonConvert.SerializeObject(new
                {
                    Pack = pack == null ? null : pack.Id,
                    PackTitle = pack == null ? null : pack.Title,
                    PackVersion = pack == null ? null : pack.Version,
                    SavedAt = DateTime.Now,
                    Ok = outcome.Ok,
                    Stopped = outcome.Stopped,
                    Summary = outcome.Summary,
                    Form = vars,
                    Values = outcome.Values,
                    Steps = steps,
                }, Formatting.Indented);
                packJson = Relocate(packJson, sharedFolder, outcome.OutputFolder);

                File.WriteAllText(Path.Combine(dir, PackFile), packJson, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Replace one folder path with another, allowing both the double-escaped form JSON uses
        /// inside a string (C:\\Users\\...) and the forward-slash form.
        /// </summary>
        static string Relocate(string json, string from, string to)
        {
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return json;
            from = from.TrimEnd('\\', '/');
            to = to.TrimEnd('\\', '/');
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return json;

            json = ReplaceIgnoreCase(json, from.Replace("\\", "\\\\"), to.Replace("\\", "\\\\"));
            json = ReplaceIgnoreCase(json, from.Replace("\\", "/"), to.Replace("\\", "/"));
            return json;
        }

        static string ReplaceIgnoreCase(string text, string from, string to)
        {
            if (string.IsNullOrEmpty(from)) return text;
            var sb = new System.Text.StringBuilder();
            int start = 0;
            while (true)
            {
                int i = text.IndexOf(from, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) { sb.Append(text, start, text.Length - start); break; }
                sb.Append(text, start, i - start).Append(to);
                start = i + from.Length;
            }
            return sb.ToString();
        }

        static string Safe(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "step";
            var sb = new System.Text.StringBuilder();
            foreach (var ch in id)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_' ? ch : '_');
            return sb.ToString();
        }
    }
}
