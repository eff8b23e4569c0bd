/*
 * Reads the whole input as UTF-8, drops every line inside a LOG section and rewrites version and
 * concrete-code text on the rest. It then writes the kept lines in one go and reports how many
 * lines were dropped and changed. It throws before writing if the input is missing or if the
 * output exists without overwrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ETABS.Core.Services
{
    /// <summary>
    /// An ETABS 21 text model (.e2k/.$et) rewritten for ETABS 2016: the program version becomes 16.2.1,
    /// ACI 318-19 (which 2016 lacks) becomes ACI 318-14 as in Etabs16DiffExporter, and the session LOG
    /// section of the newer program is left out.
    /// </summary>
    public static class E2kDowngrader
    {
        public const string TargetVersion = "16.2.1";

        /// <summary>
        /// Groups one and three keep the keyword text and the quotes, so only the quoted version in
        /// group two is replaced.
        /// </summary>
        static readonly Regex VersionRx = new Regex("(PROGRAM\\s+\"ETABS\"\\s+VERSION\\s+\")([^\"]*)(\")", RegexOptions.IgnoreCase);

        public sealed class Result
        {
            public string OutputPath { get; set; }
            public int RemovedLines { get; set; }
            public int ModifiedLines { get; set; }
        }

        public static Result DowngradeFile(string inputPath, string outputPath, bool overwrite)
        {
            if (!File.Exists(inputPath)) throw new FileNotFoundException("e2k", inputPath);
            if (File.Exists(outputPath) && !overwrite) throw new IOException(outputPath);
            var result = new Result { OutputPath = outputPath };
            var kept = new List<string>();
            bool inLog = false;
            foreach (var line in File.ReadAllLines(inputPath, Encoding.UTF8))
            {
                var t = line.TrimStart();
                // Every "$ " header starts a new section and resets the flag. The LOG header
                // itself is therefore removed too, and removal stops at the next header.
                if (t.StartsWith("$ ", StringComparison.Ordinal))
                    inLog = t.Substring(2).Trim().Equals("LOG", StringComparison.OrdinalIgnoreCase);
                if (inLog) { result.RemovedLines++; continue; }
                var changed = VersionRx.Replace(line, "${1}" + TargetVersion + "${3}");
                // Only CONCRETEPREFERENCE lines get the code swap, so 318-19 elsewhere stays as it
                // is.
                if (t.StartsWith("CONCRETEPREFERENCE", StringComparison.OrdinalIgnoreCase))
                    changed = changed.Replace("318-19", "318-14");
                if (changed != line) result.ModifiedLines++;
                kept.Add(changed);
            }
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllLines(outputPath, kept, new UTF8Encoding(false));
            return result;
        }
    }
}
