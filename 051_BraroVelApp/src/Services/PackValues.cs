/*
 * Builds a pack-values JSON file from the values already stored in beside, overlays the form's
 * scalar entries, and writes the merged set to target as indented UTF-8 without a byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    public static class PackValues
    {
        public static void Write(string beside, IDictionary<string, object> form,
                                 string target, Action<string> say)
        {
            var values = new Dictionary<string, object>();
            // A missing or unreadable beside file starts from an empty set. A read or parse
            // failure is reported through say when one is given.
            try { if (File.Exists(beside)) values = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    File.ReadAllText(beside, Encoding.UTF8)) ?? values; }
            catch (Exception ex) { if (say != null) say("engine: _pack_values خوانده نشد: " + ex.Message); }

            if (form != null)
                foreach (var kv in form)
                {
                    object val = kv.Value;
                    if (string.IsNullOrWhiteSpace(kv.Key) || val == null) continue;
                    // Only strings, booleans and numbers are copied, and they override stored
                    // values. Null values and blank keys are skipped.
                    if (val is string || val is bool || val is int || val is long
                        || val is double || val is float || val is decimal)
                        values[kv.Key] = val;
                }

            object ls;
            // LateralSystemX is copied to LateralSystem only when LateralSystem is absent.
            if (!values.ContainsKey("LateralSystem") && values.TryGetValue("LateralSystemX", out ls))
                values["LateralSystem"] = ls;

            File.WriteAllText(target, JsonConvert.SerializeObject(values, Formatting.Indented),
                new UTF8Encoding(false));
        }
    }
}
