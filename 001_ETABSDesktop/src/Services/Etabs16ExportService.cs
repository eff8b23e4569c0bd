/*
 * Turns a finished ETABS 21 model into output that ETABS 2016 can consume. Every model is first
 * mapped to a text snapshot (.$et or .e2k) next to it. When an original snapshot differs from the
 * final one, or the caller forces it, it writes an .ep16 command file through Etabs16DiffExporter.
 * Otherwise it writes a downgraded .e2k through E2kDowngrader. The pack entry point first
 * discovers the primary model plus the PERIOD, Drift, Frame25 and ShearWall50 control models. If
 * at least two of them have usable snapshots, it writes them into one bundle; otherwise it falls
 * back to the single-file export. Each path returns an ExportResult that carries the artifact
 * paths, any manual-step notes and a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ETABS.Core.Services;

namespace ETABS.Desktop.Services
{
    public static class Etabs16ExportService
    {
        public const string DefaultBridgeCommandFile = @"C:\Temp\etabs16_commands.json";

        // ──────────────────────────────────────────────────────────────────────
        // PACK-AWARE ENTRY POINT (PERIOD / Drift / 25% / 50%)
        //
        // A pack result may hold several "Control models" snapshots next to the primary
        // final path. This method discovers all of them, builds one ep16 bundle with an
        // entry per available model, and targets one ETABS2016_Models folder for the
        // resulting v16 EDB files.
        //
        // If only a single model is discoverable, this delegates to the ordinary
        // (single-file) ExportForEtabs16 implementation.
        // ──────────────────────────────────────────────────────────────────────
        public static ExportResult ExportPackOrSingleForEtabs16(string originalEdbOrTextPath, string finalV21EdbOrTextPath)
        {
            // Only the final path is required; the original may be null or blank, in which case no
            // entry is diffed.
            if (string.IsNullOrWhiteSpace(finalV21EdbOrTextPath)) throw new ArgumentNullException(nameof(finalV21EdbOrTextPath));

            // GetDirectoryName yields null for a root path, so output then lands in C:\Temp.
            string runDir = Path.GetDirectoryName(finalV21EdbOrTextPath) ?? @"C:\Temp";
            var models = DiscoverPackControlModels(runDir, finalV21EdbOrTextPath);

            // Zero or one discovered model: the single export is run with forceBridgeJson true, so
            // it still produces an .ep16 rather than a plain .e2k.
            if (models.Count <= 1)
            {
                return ExportForEtabs16(originalEdbOrTextPath, finalV21EdbOrTextPath, null, true);
            }

            // Diff against the ORIGINAL opened model if we actually opened one.
            string origSnap = ResolveTextSnapshot(originalEdbOrTextPath);

            // For a final model at run\Job.EDB, this gives run\Job_v16.ep16 and the folder
            // run\ETABS2016_Models.
            string runId = Path.GetFileNameWithoutExtension(finalV21EdbOrTextPath);
            string combinedEp16 = Path.Combine(runDir, runId + "_v16.ep16");
            string v16BundleFolder = Path.Combine(runDir, "ETABS2016_Models");

            var specs = new List<Etabs16DiffExporter.BundleEntrySpec>();
            var includedTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in models)
            {
                // A snapshot can be missing here even after discovery succeeded, for example if
                // the file was removed in between; such models are dropped from the bundle.
                string snapshot = ResolveTextSnapshot(kv.Value);
                if (string.IsNullOrEmpty(snapshot)) continue;

                // When the original snapshot is the very file this model resolves to, a diff would
                // be empty, so the entry is exported in full with a null original.
                bool diffAgainstOriginal = !string.IsNullOrEmpty(origSnap) &&
                    !string.Equals(Path.GetFullPath(origSnap), Path.GetFullPath(snapshot), StringComparison.OrdinalIgnoreCase);

                // Sanitizing keeps only letters, digits, '-' and '_', so "Shear Wall 50%" becomes
                // "ShearWall50"; a title with none of these falls back to "Model".
                string safeTitle = SanitizeFileName(kv.Key);
                if (string.IsNullOrEmpty(safeTitle)) safeTitle = "Model";
                string uniqueTitle = safeTitle;
                int dedupSuffix = 2;
                // HashSet.Add returns false on a case-insensitive repeat, so two "Drift" titles
                // become "Drift" and "Drift_2", and a third becomes "Drift_3"; this keeps the
                // SaveAs EDB names distinct.
                while (!includedTitles.Add(uniqueTitle))
                {
                    uniqueTitle = safeTitle + "_" + dedupSuffix;
                    dedupSuffix += 1;
                }

                string saveAs = Path.Combine(v16BundleFolder, runId + "_" + uniqueTitle + "_v16.EDB");
                specs.Add(new Etabs16DiffExporter.BundleEntrySpec
                {
                    Title = uniqueTitle,
                    OriginalE2kPath = diffAgainstOriginal ? origSnap : null,
                    FinalV21E2kPath = snapshot,
                    SaveAsV16EdbPath = saveAs
                });
            }

            // Skipped entries can leave a single spec, and a one-entry bundle is handled by the
            // ordinary single export instead.
            if (specs.Count <= 1)
            {
                return ExportForEtabs16(originalEdbOrTextPath, finalV21EdbOrTextPath, null, true);
            }

            // The returned summaries are read by position against specs below, so their order is
            // assumed to match.
            var summaries = Etabs16DiffExporter.GenerateBundleEp16(specs, combinedEp16);
            var res = new ExportResult
            {
                UsedBridgeDiff = true,
                OutputArtifactPath = combinedEp16,
                TargetV16EdbPath = v16BundleFolder
            };
            // The bundle itself is the only generated package; the per-model EDB files are created
            // later by the ETABS 2016 plugin inside v16BundleFolder.
            res.GeneratedPackagePaths.Add(combinedEp16);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("✔ بسته واحد ETABS 2016 با موفقیت ساخته شد (شامل " + specs.Count + " مدل):");
            sb.AppendLine(combinedEp16);
            sb.AppendLine();
            sb.AppendLine("مدل‌های موجود در این بسته:");
            for (int i = 0; i < specs.Count; i++)
            {
                sb.AppendLine("  " + (i + 1) + ". " + specs[i].Title + "  ←  " + Path.GetFileName(specs[i].SaveAsV16EdbPath));
                // The bound check guards against a summaries list shorter than specs; each model's
                // notes are preceded by a "[Title]" line so the flat ManualNotes list stays
                // readable.
                if (i < summaries.Count && summaries[i].ManualNotes.Count > 0)
                {
                    res.ManualNotes.Add("[" + specs[i].Title + "]");
                    res.ManualNotes.AddRange(summaries[i].ManualNotes);
                }
            }
            sb.AppendLine();
            sb.AppendLine("گام نهایی در ETABS 2016:");
            sb.AppendLine("۱. فایل اولیه نسخه ۱۶ را در ETABS 2016 باز کنید.");
            sb.AppendLine("۲. از منوی Tools پلاگین ETABS 2016 را اجرا کرده و همین ۱ فایل (.ep16) را انتخاب کنید.");
            sb.AppendLine("۳. همه مدل‌های این پک به‌صورت خودکار در پوشه زیر ساخته و ذخیره می‌شوند:");
            sb.AppendLine(v16BundleFolder);

            // Notes are collected across all models above, so this section appears if any single
            // model needs manual steps.
            if (res.ManualNotes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("مواردی که باید در ETABS 2016 به‌صورت دستی تنظیم شوند:");
                foreach (var m in res.ManualNotes) sb.AppendLine("  • " + m);
            }

            res.UserMessage = sb.ToString();
            return res;
        }

        // Tag order: Final, then PERIOD / Drift / Frame25 / ShearWall50.
        // Each entry in the returned list is (displayTag, modelPath).
        // A model only participates when a companion .e2k/.$et snapshot exists;
        // models sharing the same snapshot are added once.
        static List<KeyValuePair<string, string>> DiscoverPackControlModels(string runDir, string primaryFinalPath)
        {
            var found = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(runDir) || !Directory.Exists(runDir)) return found;

            var seenSnapshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The primary path is added when it has a companion snapshot, without further checks.
            string primarySnap = ResolveTextSnapshot(primaryFinalPath);
            // The primary model is always listed first under "Final", but only if it has a
            // snapshot; its snapshot is registered so a control model that resolves to the same
            // text file is not added again.
            if (!string.IsNullOrEmpty(primarySnap) && seenSnapshots.Add(Path.GetFullPath(primarySnap)))
            {
                found.Add(new KeyValuePair<string, string>("Final", primaryFinalPath));
            }

            string controlDir = Path.Combine(runDir, "Control models");
            // When a Control models folder exists, only its top level is searched and the method
            // returns here, so the legacy _final layout and the recursive search are never tried.
            if (Directory.Exists(controlDir))
            {
                TryAddMatchingModel(controlDir, "PERIOD",      new[] { "*PERIOD*.EDB" },  seenSnapshots, found);
                TryAddMatchingModel(controlDir, "Drift",       new[] { "*DRIFT*.EDB" },   seenSnapshots, found);
                TryAddMatchingModel(controlDir, "Frame25",     new[] { "*Frame25*.EDB", "*25PERCENT*.EDB" }, seenSnapshots, found);
                TryAddMatchingModel(controlDir, "ShearWall50", new[] { "*ShearWall50*.EDB", "*50Percent*.EDB" }, seenSnapshots, found);
                return found;
            }

            // Checked against the whole run directory path; a run already inside a period-control
            // case skips the recursive PERIOD search below.
            bool caseIsPeriodControl = runDir.IndexOf("periodcontrol", StringComparison.OrdinalIgnoreCase) >= 0;
            try
            {
                string finalSubDir = Path.Combine(runDir, "_final");
                if (Directory.Exists(finalSubDir))
                {
                    TryAddFromSubfolderPattern(finalSubDir, "PERIOD",      "period", seenSnapshots, found);
                    TryAddFromSubfolderPattern(finalSubDir, "Drift",       "drift",  seenSnapshots, found);
                    // The keywords "25" and "50" match any subfolder name that contains those
                    // digits.
                    TryAddFromSubfolderPattern(finalSubDir, "Frame25",     "25",     seenSnapshots, found);
                    TryAddFromSubfolderPattern(finalSubDir, "ShearWall50", "50",     seenSnapshots, found);
                }

                // Recursive search fills only the tags the _final pass did not find. Because it
                // covers runDir and all subfolders, it can reach the primary model too, but a
                // shared snapshot is rejected by seenSnapshots. The recursive PERIOD pattern
                // requires names that start with PERIOD, unlike the top-level "*PERIOD*".
                if (!caseIsPeriodControl && !HasTag(found, "PERIOD"))
                {
                    TryAddMatchingModelRecursive(runDir, "PERIOD", new[] { "PERIOD*.EDB" }, seenSnapshots, found);
                }
                if (!HasTag(found, "Drift"))
                {
                    TryAddMatchingModelRecursive(runDir, "Drift", new[] { "*DRIFT*.EDB" }, seenSnapshots, found);
                }
                if (!HasTag(found, "Frame25"))
                {
                    TryAddMatchingModelRecursive(runDir, "Frame25", new[] { "*Frame25*.EDB", "*25PERCENT*.EDB" }, seenSnapshots, found);
                }
                if (!HasTag(found, "ShearWall50"))
                {
                    TryAddMatchingModelRecursive(runDir, "ShearWall50", new[] { "*ShearWall50*.EDB", "*50Percent*.EDB" }, seenSnapshots, found);
                }
            }
            catch { }

            return found;
        }

        static bool HasTag(List<KeyValuePair<string, string>> list, string tag)
        {
            // Case-insensitive, matching how the tags are compared elsewhere.
            foreach (var kv in list) if (string.Equals(kv.Key, tag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Search inside <runDir>/_final/<matching subfolder>/ for any .EDB so that the
        // legacy layout keeps working when no Control models\ folder exists.
        static void TryAddFromSubfolderPattern(string finalSubDir, string tag, string folderKeyword,
            HashSet<string> seenSnapshots, List<KeyValuePair<string, string>> found)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(finalSubDir))
                {
                    string name = Path.GetFileName(dir) ?? "";
                    // Folders whose name lacks the keyword are skipped; comparison ignores case.
                    if (name.IndexOf(folderKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // Takes the newest usable EDB directly in this subfolder, not in deeper ones.
                    string candidate = FindNewestMatchingModel(dir, new[] { "*.EDB" }, SearchOption.TopDirectoryOnly);
                    if (string.IsNullOrEmpty(candidate)) continue;

                    string snapshot = ResolveTextSnapshot(candidate);
                    if (string.IsNullOrEmpty(snapshot)) continue;
                    // If this folder's model shares a snapshot already taken under another tag,
                    // the loop moves on to the next matching folder instead of giving up.
                    if (seenSnapshots.Add(Path.GetFullPath(snapshot)))
                    {
                        found.Add(new KeyValuePair<string, string>(tag, candidate));
                        return; // only one per tag from the legacy fallback
                    }
                }
            }
            catch { }
        }

        static void TryAddMatchingModel(string folder, string tag, string[] patterns,
            HashSet<string> seenSnapshots, List<KeyValuePair<string, string>> found)
        {
            // Top-level search only; the model is added under the tag only if its snapshot has not
            // already been claimed by an earlier tag.
            string edb = FindNewestMatchingModel(folder, patterns, SearchOption.TopDirectoryOnly);
            if (string.IsNullOrEmpty(edb)) return;

            string snapshot = ResolveTextSnapshot(edb);
            if (string.IsNullOrEmpty(snapshot)) return;

            if (seenSnapshots.Add(Path.GetFullPath(snapshot)))
            {
                found.Add(new KeyValuePair<string, string>(tag, edb));
            }
        }

        static void TryAddMatchingModelRecursive(string folder, string tag, string[] patterns,
            HashSet<string> seenSnapshots, List<KeyValuePair<string, string>> found)
        {
            // Same as TryAddMatchingModel but searches every subfolder of the given folder, so
            // deeper models are also candidates.
            string edb = FindNewestMatchingModel(folder, patterns, SearchOption.AllDirectories);
            if (string.IsNullOrEmpty(edb)) return;

            string snapshot = ResolveTextSnapshot(edb);
            if (string.IsNullOrEmpty(snapshot)) return;

            if (seenSnapshots.Add(Path.GetFullPath(snapshot)))
            {
                found.Add(new KeyValuePair<string, string>(tag, edb));
            }
        }

        static string FindNewestMatchingModel(string folder, string[] patterns, SearchOption opt)
        {
            var matches = new List<string>();
            foreach (var pat in patterns)
            {
                try
                {
                    // Exceptions for one pattern, such as an unreadable subfolder in a recursive
                    // scan, discard only that pattern's matches and let the remaining patterns
                    // run.
                    foreach (var f in Directory.GetFiles(folder, pat, opt))
                    {
                        string nm = Path.GetFileNameWithoutExtension(f) ?? "";
                        // Files named with _v16 or lying under an ETABS2016_ path are outputs of
                        // this export, so they are excluded and never fed back in as sources.
                        if (nm.IndexOf("_v16", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (f.IndexOf("ETABS2016_", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Only models with a companion .e2k/.$et snapshot are candidates.
                        if (!string.IsNullOrEmpty(ResolveTextSnapshot(f))) matches.Add(f);
                    }
                }
                catch { }
            }
            if (matches.Count == 0) return null;
            // Sorted by last write time in descending order, so index 0 is the most recently saved
            // candidate; a file hit by two patterns may appear twice, which does not change the
            // result.
            matches.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            return matches[0];
        }

        static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
            {
                // Spaces, dots, path separators and other punctuation are dropped, so the result
                // can be used inside a file name.
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Primary entry point: builds a v16-ready output from the designed / final ETABS 21 model.
        /// Strategy:
        ///   1. If forced, or if an original (.$et/.e2k) of the opened model exists AND differs from the
        ///      final snapshot → produce an *.ep16 command file (diff-based when the original differs)
        ///      for the ETABS 2016 plugin.
        ///   2. Otherwise falls back to a downgraded .e2k text file.
        /// </summary>
        public static ExportResult ExportForEtabs16(string originalEdbOrTextPath, string finalV21EdbOrTextPath, string desiredV16OutputPath = null, bool forceBridgeJson = false)
        {
            // Unlike the original path, the final path is mandatory, and it must have a snapshot
            // next to it.
            if (string.IsNullOrWhiteSpace(finalV21EdbOrTextPath)) throw new ArgumentNullException(nameof(finalV21EdbOrTextPath));

            string finalSnap = ResolveTextSnapshot(finalV21EdbOrTextPath);
            // A missing snapshot means the model was not saved in ETABS 21, so we surface it early.
            if (string.IsNullOrEmpty(finalSnap)) throw new FileNotFoundException(
                "فایل متنی (.$et یا .e2k) کنار مدل نهایی ETABS 21 پیدا نشد. ابتدا مدل را در ETABS 21 ذخیره کنید.", finalV21EdbOrTextPath);

            string origSnap = ResolveTextSnapshot(originalEdbOrTextPath);
            // A diff is used only when an original snapshot exists and is a different file from
            // the final one, compared by full path ignoring case.
            bool useDiff = !string.IsNullOrEmpty(origSnap) &&
                          !string.Equals(Path.GetFullPath(origSnap), Path.GetFullPath(finalSnap), StringComparison.OrdinalIgnoreCase);

            if (forceBridgeJson || useDiff)
            {
                string runDir = Path.GetDirectoryName(finalV21EdbOrTextPath) ?? @"C:\Temp";
                string runId = Path.GetFileNameWithoutExtension(finalV21EdbOrTextPath);
                // Without a desired path the v16 EDB target is written beside the final model,
                // e.g. run\Job_v16.EDB.
                var v16Target = string.IsNullOrWhiteSpace(desiredV16OutputPath)
                    ? Path.Combine(runDir, runId + "_v16.EDB")
                    : desiredV16OutputPath!;
                var executableEp16Path = Path.Combine(runDir, runId + "_v16.ep16");

                // A null original makes the exporter work from the final snapshot alone; this
                // happens when forceBridgeJson is set but no differing original exists.
                var summary = Etabs16DiffExporter.GenerateFromE2k(
                    useDiff ? origSnap : null,
                    finalSnap!,
                    executableEp16Path,
                    v16Target);

                // UsedBridgeDiff is set whenever an .ep16 is produced, including the full,
                // non-diff case.
                var res = new ExportResult
                {
                    UsedBridgeDiff = true,
                    OutputArtifactPath = executableEp16Path,
                    TargetV16EdbPath = v16Target
                };
                res.GeneratedPackagePaths.Add(executableEp16Path);
                res.ManualNotes.AddRange(summary.ManualNotes);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("✔ بسته انتقال به ETABS 2016 با موفقیت ساخته شد:");
                sb.AppendLine(executableEp16Path);
                sb.AppendLine();
                sb.AppendLine("گام نهایی در ETABS 2016:");
                sb.AppendLine("۱. فایل اولیه نسخه ۱۶ را در ETABS 2016 باز کنید.");
                sb.AppendLine("۲. از منوی Tools پلاگین ETABS 2016 را اجرا کرده و این فایل (.ep16) را انتخاب کنید.");
                sb.AppendLine("۳. فایل نهایی نسخه ۱۶ در مسیر زیر ذخیره می‌شود:");
                sb.AppendLine(v16Target);

                if (summary.ManualNotes.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("مواردی که باید در ETABS 2016 به‌صورت دستی تنظیم شوند:");
                    foreach (var m in summary.ManualNotes)
                        sb.AppendLine("  • " + m);
                }

                res.UserMessage = sb.ToString();
                return res;
            }

            // FALLBACK (straight downgraded .e2k) -----------------------------------
            string runDir2 = Path.GetDirectoryName(finalV21EdbOrTextPath) ?? @"C:\Temp";
            // With a desired path only its extension is swapped, so out\Job_v16.EDB becomes
            // out\Job_v16.e2k.
            string outE2k = string.IsNullOrWhiteSpace(desiredV16OutputPath)
                ? Path.Combine(runDir2, Path.GetFileNameWithoutExtension(finalV21EdbOrTextPath) + "_v16.e2k")
                : Path.ChangeExtension(desiredV16OutputPath, ".e2k");

            // Only the final snapshot is used here; the original plays no part in this branch.
            var downgradeRes = E2kDowngrader.DowngradeFile(finalSnap!, outE2k, true);

            // The extra note is added only when a caller gave an original path but no text file
            // was found beside it; a blank original, or one whose snapshot equals the final, adds
            // nothing.
            string base4 = (!string.IsNullOrWhiteSpace(originalEdbOrTextPath) && string.IsNullOrEmpty(origSnap))
                ? "\n(توجه: کنار فایل اولیه ETABS 2016 فایل متنی .$et نبود، پس تبدیل کامل به .e2k انجام شد.)" : "";

            return new ExportResult
            {
                UsedBridgeDiff = false,
                OutputArtifactPath = outE2k,
                TargetV16EdbPath = Path.ChangeExtension(outE2k, ".EDB"),
                UserMessage = "فایل متنی سازگار با ETABS 2016 تولید شد:\n" + outE2k + "\n\nدر ETABS 2016 از مسیر File > Import > ETABS .e2k Text File واردش کنید.\n" +
                              "(خطوط پاک‌سازی‌شده: " + downgradeRes.RemovedLines + " | خطوط اصلاح‌شده: " + downgradeRes.ModifiedLines + ")" + base4
            };
        }

        /// <summary>
        /// For a path already ending in .$et or .e2k, returns it only if the file exists. For any
        /// other extension it checks siblings, .$et first and then .e2k: run\M.EDB tries run\M.$et,
        /// then run\M.e2k. It returns null for blank input or when neither exists.
        /// </summary>
        static string? ResolveTextSnapshot(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string ext = Path.GetExtension(path) ?? "";
            if (ext.Equals(".$et", StringComparison.OrdinalIgnoreCase) || ext.Equals(".e2k", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path)) return null;
                return path;
            }
            string d = Path.ChangeExtension(path, ".$et");
            if (File.Exists(d)) return d;
            string e = Path.ChangeExtension(path, ".e2k");
            if (File.Exists(e)) return e;
            return null;
        }

        /// <summary>
        /// Result for both export paths. The two lists are read-only properties that always start
        /// empty, so callers append to them rather than replace them.
        /// </summary>
        public sealed class ExportResult
        {
            public bool UsedBridgeDiff { get; set; }
            public string? OutputArtifactPath { get; set; }
            public string? TargetV16EdbPath { get; set; }
            public string? UserMessage { get; set; }
            public List<string> GeneratedPackagePaths { get; } = new();
            public List<string> ManualNotes { get; } = new();
        }
    }
}
