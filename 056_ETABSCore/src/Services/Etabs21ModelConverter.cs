/*
 * Rebuilds an ETABS model in a new, hidden ETABS instance. It reads the model's text export and
 * recreates the model's contents through the ETABS API. EnsureCleanEtabs21 decides whether a
 * rebuild is needed and looks for a cached result keyed on the input file's state. If there is
 * none, it starts ETABS, gets the text (from the companion file or by saving a copy) and hands it
 * to RebuildCleanModel. RebuildCleanModel works through the text section by section in a fixed
 * order (units, stories, grids, diaphragms, materials, sections, area properties, objects,
 * supports, patterns, loads, mass, spectra, cases, combinations, codes) and then saves. Later
 * steps depend on earlier ones, since objects need sections and story elevations and loads find
 * their objects through maps filled while the objects are created. Small helpers pull quoted and
 * numeric attributes out of text lines, and several steps go through ETABS database tables by
 * editing CSV files in the work folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// اگر مدل نیاز به بازسازی داشته باشد، آن را از فایل متنی پروژه (*.$et) در یک نمونهٔ تازهٔ ETABS
    /// به‌صورت مدل تمیز بازسازی می‌کند و نتیجه را در پوشهٔ کش با کلیدی یکتا نگه می‌دارد.
    /// </summary>
    public static class Etabs21ModelConverter
    {
        /// <summary>
        /// Revision text written into the success stamp file beside each rebuilt model.
        /// </summary>
        const string ConverterRevision = "v1.3";

        /// <summary>
        /// Returns a result whose ModelPath is the file to open. That is the input itself when no
        /// rebuild is needed or anything fails, and otherwise the rebuilt EDB in the cache. Ok is
        /// false only for a missing input, a missing ETABS executable or an exception during the
        /// rebuild. Converted and FromCache tell whether a rebuilt file was produced now or reused.
        /// log receives only non-blank messages from this method. forceRebuild skips both the
        /// version check and the cache lookup.
        /// </summary>
        public static Etabs21ConvertResult EnsureCleanEtabs21(string inputPath, string cacheRootDir, Action<string> log = null, string etabsExePath = null, bool forceRebuild = false)
        {
            var result = new Etabs21ConvertResult { ModelPath = inputPath };
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                result.Ok = false;
                result.Message = "فایل مدل پیدا نشد: " + inputPath;
                return result;
            }
            // The inspection result steers the rest of the method. NeedsRebuild gates the whole
            // conversion, and CompanionTextPath, when present, supplies the text export for both
            // the cache key and the rebuild.
            var info = EtabsModelVersion.Inspect(inputPath);
            result.VersionInfo = info;
            // Fast path: a model that needs no rebuild is returned untouched, with the inspector's
            // summary as its message, and ETABS is never started.
            if (!forceRebuild && !info.NeedsRebuild)
            {
                result.Ok = true;
                result.Converted = false;
                result.ModelPath = inputPath;
                result.Message = info.SummaryFa;
                return result;
            }

            var sw = Stopwatch.StartNew();
            Action<string> say = msg => { if (log != null && !string.IsNullOrWhiteSpace(msg)) log(msg); };

            // Without a cache root, a fixed subfolder of the user temp folder is used, so separate
            // calls share one cache.
            string baseCacheDir = string.IsNullOrWhiteSpace(cacheRootDir)
                ? Path.Combine(Path.GetTempPath(), "brarovel_v21") : cacheRootDir;
            // Each distinct input state gets its own folder. The key changes when the input's
            // path, size or last write time change, or the size or write time of its companion
            // text file, so an edited model is rebuilt into a new folder instead of reusing the
            // old result.
            string outKey = ComputeCacheKey(inputPath, info.CompanionTextPath);
            string workDir = Path.Combine(baseCacheDir, outKey);
            // The output name keeps only ASCII-safe characters of the input name plus a fixed
            // suffix. A name made entirely of non-Latin characters therefore becomes model_v21.EDB
            // inside its hashed folder.
            string stem = SafeLatinStem(Path.GetFileNameWithoutExtension(inputPath));
            string outEdb = Path.Combine(workDir, stem + "_v21.EDB");
            // The stamp is written only after RebuildCleanModel has saved successfully. An EDB
            // left behind by an interrupted or failed run, which has no stamp, is therefore never
            // treated as a cache hit.
            string resultStamp = Path.Combine(workDir, "_converted_ok.txt");

            // Cache hit: both files present means a completed earlier conversion. ETABS is not
            // started and the reported elapsed time is near zero.
            if (!forceRebuild && File.Exists(outEdb) && File.Exists(resultStamp))
            {
                sw.Stop();
                say("در حال بررسی نسخه ایتبس و آماده‌سازی پروژه…");
                result.Ok = true;
                result.Converted = true;
                result.FromCache = true;
                result.ModelPath = outEdb;
                result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
                result.Message = "مدل پروژه آماده است.";
                return result;
            }

            // An explicit executable path is used only if the file exists. Otherwise the installed
            // ETABS is looked up, and a null lookup result leaves exePath null so the next check
            // reports ETABS as not found.
            string exePath = etabsExePath;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                var r = CsiInstall.ResolveEtabs();
                exePath = r != null ? r.Path : null;
            }
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                result.Ok = false;
                result.Message = "نرم‌افزار ETABS روی سیستم پیدا نشد.";
                return result;
            }

            // The work folder is created only once ETABS is known to exist. It also holds the
            // source copy and the temporary CSV files written during the rebuild.
            Directory.CreateDirectory(workDir);

            say("در حال بررسی نسخه ایتبس و آماده‌سازی پروژه…");

            cOAPI etabsObject = null;
            try
            {
                etabsObject = new Helper().CreateObject(exePath);
                if (etabsObject == null) throw new InvalidOperationException("اجرای ETABS ناموفق بود.");
                // ApplicationStart must return 0; any other code aborts through the catch below,
                // and the finally block still closes the instance. Hiding the window is best
                // effort, and a failure there is ignored.
                int startRet = etabsObject.ApplicationStart();
                if (startRet != 0) throw new InvalidOperationException("اجرای ETABS ناموفق بود (کد " + startRet + ").");
                try { etabsObject.Hide(); } catch { }

                cSapModel sap = etabsObject.SapModel;

                // Without a companion text file, the input is copied into the work folder, and the
                // copy is opened, unlocked and saved. The code expects that save to leave a .$et
                // file beside the copy and throws otherwise. The input file itself is never opened
                // by ETABS, and CopyShared can read it even while another process holds it open.
                string txt = info.CompanionTextPath;
                if (string.IsNullOrWhiteSpace(txt) || !File.Exists(txt))
                {
                    string copyEdb = Path.Combine(workDir, "src_copy.EDB");
                    CopyShared(inputPath, copyEdb);
                    int opened = sap.File.OpenFile(copyEdb);
                    if (opened != 0) throw new InvalidOperationException("باز کردن فایل پروژه در ETABS ناموفق بود (کد " + opened + ").");
                    try { sap.SetModelIsLocked(false); } catch { }
                    int saveRet = sap.File.Save(copyEdb);
                    txt = Path.ChangeExtension(copyEdb, ".$et");
                    if (saveRet != 0 || !File.Exists(txt))
                        throw new InvalidOperationException("آماده‌سازی فایل پروژه ناموفق بود (saveRet=" + saveRet + ").");
                }
                // The whole text export is read as UTF-8 into one string, and each later step
                // slices its own section out of it.
                string stor = File.ReadAllText(txt, Encoding.UTF8);

                // A no-op callback is passed, so the progress messages RebuildCleanModel produces
                // are not forwarded to log.
                RebuildCleanModel(sap, stor, workDir, outEdb, _ => { });

                // This runs only after RebuildCleanModel returns, which happens only when the
                // final save succeeded and the output file exists.
                File.WriteAllText(resultStamp, "OK " + ConverterRevision + " " + DateTime.UtcNow.ToString("O"));
                sw.Stop();

                result.Ok = true;
                result.Converted = true;
                result.FromCache = false;
                result.ModelPath = outEdb;
                result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
                result.Message = "مدل پروژه آماده است.";
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, from ETABS start-up to the final save, becomes Ok false with the
                // exception text as the message. ModelPath stays the original input, so a caller
                // can fall back to the unconverted file.
                sw.Stop();
                result.Ok = false;
                result.Converted = false;
                result.ModelPath = inputPath;
                result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
                result.Message = ex.Message;
                return result;
            }
            finally
            {
                // Runs on success, failure and the early return inside try alike. false is passed
                // so the instance closes without saving again, and errors while closing are
                // swallowed so they cannot replace the result.
                if (etabsObject != null) { try { etabsObject.ApplicationExit(false); } catch { } }
            }
        }

        /// <summary>
        /// مدل تازه (NewBlank)، طبقات، محورها، دیافراگم‌ها، مصالح، مقاطع قاب، مشخصات سطحی (دال/دیوار/عرشه)،
        /// قاب‌ها و پوسته‌ها، تکیه‌گاه‌ها، الگوهای بار، زلزلهٔ خودکار، بارها، منبع جرم، طیف پاسخ،
        /// حالت‌های بارگذاری، ترکیب‌های بار و آیین‌نامه‌های طراحی را می‌سازد و مدل را ذخیره می‌کند.
        /// </summary>
        static void RebuildCleanModel(cSapModel sap, string txt, string workDir, string outEdb, Action<string> say)
        {
            // Units come from the CONTROLS section and default to N-mm-C. Every length and force
            // read later from the text is taken in these units, and so are hard-coded fallbacks
            // such as 400 for section sizes.
            eUnits unit = ParseUnits(SectionOf(txt, "CONTROLS"));
            sap.InitializeNewModel(unit);
            // The new blank model receives only what this method adds after this point.
            sap.File.NewBlank();

            string stSec = SectionOf(txt, "STORIES - IN SEQUENCE FROM TOP");
            var stBottomUp = new List<Tuple<string, double, bool, string>>();
            double baseElev = 0;
            // Two line forms are read. A STORY line with HEIGHT adds a story with its height (3000
            // if unparsable), master flag and similar-to name. A STORY line with ELEV sets the
            // base elevation. The HEIGHT form is tested first, and a line matching it skips the
            // ELEV test.
            foreach (var line in SplitLines(stSec))
            {
                var m = Regex.Match(line, "STORY\\s+\"([^\"]+)\"\\s+HEIGHT\\s+([0-9.\\-+Ee]+)");
                if (m.Success)
                {
                    bool master = SAttr(line, "MASTERSTORY", "").Equals("Yes", StringComparison.OrdinalIgnoreCase);
                    string similar = SAttr(line, "SIMILARTO", "None");
                    stBottomUp.Add(Tuple.Create(m.Groups[1].Value, ParseD(m.Groups[2].Value, 3000), master, similar));
                    continue;
                }
                var m2 = Regex.Match(line, "STORY\\s+\"([^\"]+)\"\\s+ELEV\\s+([0-9.\\-+Ee]+)");
                if (m2.Success) baseElev = ParseD(m2.Groups[2].Value, 0);
            }
            // Without stories nothing can be placed, so the rebuild stops here and
            // EnsureCleanEtabs21 reports this message.
            if (stBottomUp.Count == 0) throw new InvalidOperationException("در فایل متنی هیچ طبقه‌ای ($ STORIES) یافت نشد.");

            // The list is reversed from file order before heights are summed upward from the base,
            // so the reversed list is treated as bottom to top. Example: base 0 and file lines
            // Roof 3200 then Story1 3000 put Story1 at 3000 and Roof at 6200, with Base below
            // Story1 and Story1 below Roof.
            var top = stBottomUp.Reverse<Tuple<string, double, bool, string>>().AsEnumerable().ToList();
            // storyZ maps each story name, plus Base, to its elevation, and storyBelow maps each
            // story to the one under it. Frames, areas, supports and point loads all use these two
            // case-insensitive maps to get their Z values.
            var storyZ = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var storyBelow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            storyZ["Base"] = baseElev;
            double cumElev = baseElev;
            string below = "Base";
            foreach (var st in top)
            {
                cumElev += st.Item2;
                storyZ[st.Item1] = cumElev;
                storyBelow[st.Item1] = below;
                below = st.Item1;
            }

            int nStor = top.Count;
            var names = top.Select(x => x.Item1).ToArray();
            var heights = top.Select(x => x.Item2).ToArray();
            var isMaster = top.Select(x => x.Item3).ToArray();
            // ETABS is given at least one master story. If the text marks none, the last entry of
            // the list, the topmost story, becomes master.
            if (!isMaster.Any(x => x)) isMaster[nStor - 1] = true;
            var similarTo = top.Select(x => string.IsNullOrWhiteSpace(x.Item4) ? "None" : x.Item4).ToArray();
            var spliceAbove = new bool[nStor];
            var spliceH = new double[nStor];
            var colorArr = new int[nStor];
            // Splices and colours stay at defaults: no splice, zero splice height and colour 0 for
            // every story.
            sap.Story.SetStories_2(baseElev, nStor, ref names, ref heights, ref isMaster, ref similarTo, ref spliceAbove, ref spliceH, ref colorArr);

            string grid = SectionOf(txt, "GRIDS");
            ApplyGrids(sap, grid, workDir);

            string diap = SectionOf(txt, "DIAPHRAGM NAMES");
            var diaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each DIAPHRAGM line defines one diaphragm. It is semi-rigid only when TYPE is
            // SEMIRIGID; any other or missing type gives a rigid one.
            foreach (var line in SplitLines(diap))
            {
                var m = Regex.Match(line, "DIAPHRAGM\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                bool semi = SAttr(line, "TYPE", "RIGID").Equals("SEMIRIGID", StringComparison.OrdinalIgnoreCase);
                sap.Diaphragm.SetDiaphragm(name, semi);
                diaNames.Add(name);
            }
            // A rigid D1 is added whenever the text does not define it.
            if (!diaNames.Contains("D1")) sap.Diaphragm.SetDiaphragm("D1", false);

            string defConcrete, defSteel, defRebarLong, defRebarConf;
            // The four default material names come back from BuildMaterials. They serve as
            // fallbacks for sections and area properties that name no material.
            BuildMaterials(sap, SectionOf(txt, "MATERIAL PROPERTIES"), out defConcrete, out defSteel, out defRebarLong, out defRebarConf);

            string lineAssigns = SectionOf(txt, "LINE ASSIGNS");
            var usedFrameSecs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only sections referenced by some LINE ASSIGNS line are built. When no SECTION
            // attribute is found at all, the set stays empty and BuildFrameSections builds every
            // section.
            foreach (Match m in Regex.Matches(lineAssigns, "\\bSECTION\\s+\"([^\"]+)\""))
                usedFrameSecs.Add(m.Groups[1].Value);

            // The returned set holds the names actually defined, and the frame loop below adds any
            // section it has to create on the fly.
            var createdFrameSecs = BuildFrameSections(
                sap,
                SectionOf(txt, "FRAME SECTIONS"),
                SectionOf(txt, "CONCRETE SECTIONS"),
                defConcrete, defSteel, defRebarLong, defRebarConf,
                usedFrameSecs);
            // Area properties are defined here, before the AREA ASSIGNS loop below uses their
            // names as sections.
            BuildAreaProperties(sap, SectionOf(txt, "SLAB PROPERTIES"), SectionOf(txt, "DECK PROPERTIES"), SectionOf(txt, "WALL PROPERTIES"), defConcrete, defSteel);

            // برچسب‌های Pier/Spandrel باید پیش از اختصاص به قاب‌ها و پوسته‌ها تعریف شوند.
            string pierSec = SectionOf(txt, "PIER/SPANDREL NAMES");
            foreach (string line in SplitLines(pierSec))
            {
                var m = Regex.Match(line, "PIERNAME\\s+\"([^\"]+)\"");
                // A single line can carry both a pier and a spandrel name. Each is defined
                // separately and errors are swallowed, so one bad label does not stop the others.
                if (m.Success) { try { sap.PierLabel.SetPier(m.Groups[1].Value); } catch { } }
                var s = Regex.Match(line, "SPANDRELNAME\\s+\"([^\"]+)\"");
                if (s.Success) { try { sap.SpandrelLabel.SetSpandrel(s.Groups[1].Value, false); } catch { } }
            }

            say("  2/4) ساخت هندسه (تیرها، ستون‌ها، دال‌ها، دیوارها و تکیه‌گاه‌ها)…");
            var ptCoords = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // Only X and Y are kept per point. The Z of every object comes from the story named in
            // its assign line.
            foreach (Match m in Regex.Matches(SectionOf(txt, "POINT COORDINATES"), "POINT\\s+\"([^\"]+)\"\\s+([0-9.\\-+Ee]+)\\s+([0-9.\\-+Ee]+)"))
                ptCoords[m.Groups[1].Value] = new[] { ParseD(m.Groups[2].Value, 0), ParseD(m.Groups[3].Value, 0) };

            // LINE CONNECTIVITIES: نوع عضو (ستون/تیر/مهاربند) و دو نقطهٔ انتهایی.
            var lineDef = new Dictionary<string, Tuple<string, string, string>>(StringComparer.OrdinalIgnoreCase);
            // A later LINE entry with the same name overwrites the earlier one; the member kind is
            // stored upper-cased.
            foreach (Match m in Regex.Matches(SectionOf(txt, "LINE CONNECTIVITIES"), "LINE\\s+\"([^\"]+)\"\\s+(COLUMN|BEAM|BRACE)\\s+\"([^\"]+)\"\\s+\"([^\"]+)\""))
                lineDef[m.Groups[1].Value] = Tuple.Create(m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value, m.Groups[4].Value);

            var areaDef = new Dictionary<string, Tuple<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
            var areaOffsets = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in SplitLines(SectionOf(txt, "AREA CONNECTIVITIES")))
            {
                // Example: AREA "F1" FLOOR 4 "1" "2" "3" "4" 0 0 1 0 gives point names 1 to 4.
                // After the quoted names are blanked out, the remaining numbers give the offsets 0
                // 0 1 0. Only the first count names and the first count offsets are kept.
                var m = Regex.Match(line, "AREA\\s+\"([^\"]+)\"\\s+(FLOOR|WALL|PANEL)\\s+(\\d+)\\s+(.*)");
                if (!m.Success) continue;
                int pts = (int)ParseD(m.Groups[3].Value, 0);
                var names2 = Regex.Matches(m.Groups[4].Value, "\"([^\"]+)\"").Cast<Match>().Take(pts).Select(x => x.Groups[1].Value).ToList();
                areaOffsets[m.Groups[1].Value] = Regex.Replace(m.Groups[4].Value, "\"[^\"]*\"", " ").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(pts).Select(x => (int)ParseD(x, 0)).ToList();
                // Areas with fewer than two named points are not recorded, so their AREA ASSIGNS
                // lines are skipped later.
                if (names2.Count >= 2) areaDef[m.Groups[1].Value] = Tuple.Create(m.Groups[2].Value.ToUpperInvariant(), names2);
            }

            // These maps store each created ETABS object name under the text name and story joined
            // as name|story. ApplyLoads uses this key to find the object a load line refers to.
            var frameByAssign = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var areaByAssign = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // These counters feed only the final progress message.
            int rectCount = 0, beamCount = 0, braceCount = 0, shellCount = 0, wallCount = 0;
            // LINE ASSIGNS
            foreach (string line in SplitLines(SectionOf(txt, "LINE ASSIGNS")))
            {
                var m = Regex.Match(line, "LINEASSIGN\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string ln = m.Groups[1].Value, story = m.Groups[2].Value;
                Tuple<string, string, string> ld; double storyH;
                // An assign is skipped when its line definition, its story or either end point is
                // unknown. A bad reference therefore drops a single member instead of aborting the
                // rebuild.
                if (!lineDef.TryGetValue(ln, out ld) || !storyZ.TryGetValue(story, out storyH)) continue;
                double[] a, b;
                if (!ptCoords.TryGetValue(ld.Item2, out a) || !ptCoords.TryGetValue(ld.Item3, out b)) continue;

                string secName = SAttr(line, "SECTION", "");
                // A missing SECTION falls back to some already created section, or to DEFAULT_REC
                // if none exists. A section name not yet defined is created as a 400 by 400
                // rectangle of the default concrete, so AddByCoord has a valid property.
                if (string.IsNullOrWhiteSpace(secName)) secName = createdFrameSecs.FirstOrDefault() ?? "DEFAULT_REC";
                if (!createdFrameSecs.Contains(secName))
                {
                    sap.PropFrame.SetRectangle(secName, defConcrete, 400, 400);
                    createdFrameSecs.Add(secName);
                }

                // Columns and braces run from the elevation of the story below up to this story;
                // beams lie at this story's elevation at both ends. The first end gets zBeam and
                // the second end always gets the story elevation. Example: a column on Story1 at
                // 3000 with Base at 0 spans z 0 to 3000, while a beam on Story1 sits at 3000.
                string sBelow; double zCol = storyBelow.TryGetValue(story, out sBelow) && storyZ.ContainsKey(sBelow) ? storyZ[sBelow] : baseElev;
                double zBeam = ld.Item1 == "COLUMN" || ld.Item1 == "BRACE" ? zCol : storyH;
                string fr = "";
                int ret = sap.FrameObj.AddByCoord(a[0], a[1], zBeam, b[0], b[1], storyH, ref fr, secName, "", "Global");
                // A failed add skips every later setting for this member, and the member is left
                // out of frameByAssign, so its loads are skipped too.
                if (ret != 0) continue;

                frameByAssign[ln + "|" + story] = fr;
                if (ld.Item1 == "COLUMN") rectCount++; else if (ld.Item1 == "BRACE") braceCount++; else beamCount++;

                double mA = DAttr(line, "PROPMODA", 1), mA2 = DAttr(line, "PROPMODA2", 1), mA3 = DAttr(line, "PROPMODA3", 1),
                       mT = DAttr(line, "PROPMODT", 1), mI22 = DAttr(line, "PROPMODI22", 1), mI33 = DAttr(line, "PROPMODI33", 1),
                       mM = DAttr(line, "PROPMODM", 1), mW = DAttr(line, "PROPMODW", 1);
                // Modifiers are written only when at least one differs from 1. The array order is
                // area, shear 2, shear 3, torsion, I22, I33, mass, weight.
                if (mA != 1 || mA2 != 1 || mA3 != 1 || mT != 1 || mI22 != 1 || mI33 != 1 || mM != 1 || mW != 1)
                {
                    double[] mods = { mA, mA2, mA3, mT, mI22, mI33, mM, mW };
                    sap.FrameObj.SetModifiers(fr, ref mods, eItemType.Objects);
                }
                double ang = DAttr(line, "ANG", 0);
                // Angles within 1e-6 of zero are treated as no rotation.
                if (Math.Abs(ang) > 1e-6) sap.FrameObj.SetLocalAxes(fr, ang, eItemType.Objects);
                // The negative default marks a missing RIGIDZONE. When the value is present,
                // automatic end offsets are set with it as the rigid-zone factor.
                double rigid = DAttr(line, "RIGIDZONE", -1);
                if (rigid >= 0) sap.FrameObj.SetEndLengthOffset(fr, true, 0, 0, rigid, eItemType.Objects);
                string rel = SAttr(line, "RELEASE", "");
                // RELEASE holds space-separated tokens; ApplyFrameReleases turns them into end
                // releases.
                if (!string.IsNullOrEmpty(rel)) ApplyFrameReleases(sap, fr, rel);

                string pier = SAttr(line, "PIER", ""), span = SAttr(line, "SPANDREL", "");
                // Pier and spandrel labels were defined earlier; errors while assigning them are
                // swallowed.
                if (!string.IsNullOrEmpty(pier)) { try { sap.FrameObj.SetPier(fr, pier, eItemType.Objects); } catch { } }
                if (!string.IsNullOrEmpty(span)) { try { sap.FrameObj.SetSpandrel(fr, span, eItemType.Objects); } catch { } }
            }

            // AREA ASSIGNS
            foreach (string line in SplitLines(SectionOf(txt, "AREA ASSIGNS")))
            {
                var m = Regex.Match(line, "AREAASSIGN\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string ar = m.Groups[1].Value, story = m.Groups[2].Value;
                Tuple<string, List<string>> ad; double storyH;
                if (!areaDef.TryGetValue(ar, out ad) || !storyZ.TryGetValue(story, out storyH)) continue;

                // PANEL areas are treated like walls for geometry, default section and counting.
                bool isWall = ad.Item1 == "WALL" || ad.Item1 == "PANEL";
                var pts = ad.Item2;
                double[] xs, ys, zs;
                int n;
                // A wall given by two plan points becomes a vertical quadrilateral from the story
                // below up to this story, with corners p1 bottom, p2 bottom, p2 top, p1 top.
                // Example: points (0,0) and (5000,0) on Story1 at 3000, with Base at 0, give
                // corners (0,0,0), (5000,0,0), (5000,0,3000) and (0,0,3000).
                if (isWall && pts.Count == 2)
                {
                    double[] p1, p2;
                    if (!ptCoords.TryGetValue(pts[0], out p1) || !ptCoords.TryGetValue(pts[1], out p2)) continue;
                    string sBelow;
                    double zBottom = storyBelow.TryGetValue(story, out sBelow) && storyZ.ContainsKey(sBelow) ? storyZ[sBelow] : baseElev;
                    n = 4;
                    xs = new[] { p1[0], p2[0], p2[0], p1[0] };
                    ys = new[] { p1[1], p2[1], p2[1], p1[1] };
                    zs = new[] { zBottom, zBottom, storyH, storyH };
                }
                else
                {
                    // Areas need at least three points, each placed at the story level lowered by
                    // its story offset. A single unknown point skips the whole area.
                    if (pts.Count < 3) continue;
                    n = pts.Count;
                    xs = new double[n]; ys = new double[n]; zs = new double[n];
                    bool okP = true;
                    List<int> offs; areaOffsets.TryGetValue(ar, out offs);
                    for (int i = 0; i < n; i++)
                    {
                        double[] pp;
                        if (!ptCoords.TryGetValue(pts[i], out pp)) { okP = false; break; }
                        string lv = story, nb;
                        // Example: on Story2, a point with offset 1 takes the elevation of Story1,
                        // and an offset larger than the number of stories below ends at Base.
                        // Without an offsets list, every point sits at the assign story.
                        for (int k = 0; offs != null && i < offs.Count && k < offs[i]; k++) lv = storyBelow.TryGetValue(lv, out nb) ? nb : "Base";
                        double zl;
                        xs[i] = pp[0]; ys[i] = pp[1]; zs[i] = storyZ.TryGetValue(lv, out zl) ? zl : baseElev;
                    }
                    if (!okP) continue;
                }

                // These are the default property names used when SECTION is absent from the assign
                // line.
                string secName = SAttr(line, "SECTION", isWall ? "WALL25" : "SHELL20");
                string fr = "";
                int ret = sap.AreaObj.AddByCoord(n, ref xs, ref ys, ref zs, ref fr, secName, "", "Global");
                // Failed adds are skipped and left out of areaByAssign, so their loads are dropped
                // as well.
                if (ret != 0) continue;

                areaByAssign[ar + "|" + story] = fr;
                if (isWall) wallCount++; else shellCount++;

                // Each of the following settings (opening, diaphragm, axes, pier, spandrel,
                // modifiers) is attempted on its own, with errors swallowed.
                if (SAttr(line, "OPENING", "").Equals("Yes", StringComparison.OrdinalIgnoreCase))
                { try { sap.AreaObj.SetOpening(fr, true, eItemType.Objects); } catch { } }
                string diaph = SAttr(line, "DIAPH", "");
                if (!string.IsNullOrEmpty(diaph)) { try { sap.AreaObj.SetDiaphragm(fr, diaph); } catch { } }
                double ang = DAttr(line, "ANG", 0);
                if (Math.Abs(ang) > 1e-6) { try { sap.AreaObj.SetLocalAxes(fr, ang, eItemType.Objects); } catch { } }
                string pier = SAttr(line, "PIER", ""), span = SAttr(line, "SPANDREL", "");
                if (!string.IsNullOrEmpty(pier)) { try { sap.AreaObj.SetPier(fr, pier, eItemType.Objects); } catch { } }
                if (!string.IsNullOrEmpty(span)) { try { sap.AreaObj.SetSpandrel(fr, span, eItemType.Objects); } catch { } }
                double f11 = DAttr(line, "PROPMODF11", 1), f22 = DAttr(line, "PROPMODF22", 1), f12 = DAttr(line, "PROPMODF12", 1),
                       m11 = DAttr(line, "PROPMODM11", 1), m22 = DAttr(line, "PROPMODM22", 1), m12 = DAttr(line, "PROPMODM12", 1),
                       v13 = DAttr(line, "PROPMODV13", 1), v23 = DAttr(line, "PROPMODV23", 1),
                       mMass = DAttr(line, "PROPMODM", 1), mW = DAttr(line, "PROPMODW", 1);
                // As for frames, modifiers are written only when one differs from 1. The ten
                // values are f11, f22, f12, m11, m22, m12, v13, v23, mass and weight.
                if (f11 != 1 || f22 != 1 || f12 != 1 || m11 != 1 || m22 != 1 || m12 != 1 || v13 != 1 || v23 != 1 || mMass != 1 || mW != 1)
                {
                    double[] mods = { f11, f22, f12, m11, m22, m12, v13, v23, mMass, mW };
                    try { sap.AreaObj.SetModifiers(fr, ref mods, eItemType.Objects); } catch { }
                }
            }

            // This runs after all frames and areas exist, because supports are matched to the
            // points those objects created.
            ApplyPointAssigns(sap, SectionOf(txt, "POINT ASSIGNS"), ptCoords, storyZ, baseElev);

            say("  3/4) تعریف الگوهای بار، زلزله، بارگذاری، منبع جرم، طیف و ترکیب‌های بار…");
            string lp = SectionOf(txt, "LOAD PATTERNS");
            var autoPatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each matching LOADPATTERN line adds a pattern with its type and self-weight
            // multiplier. The final true asks ETABS to add a matching load case as well.
            foreach (Match m in Regex.Matches(lp, "LOADPATTERN\\s+\"([^\"]+)\"\\s+TYPE\\s+\"([^\"]+)\"\\s+SELFWEIGHT\\s+([0-9.\\-+Ee]+)"))
            {
                string name = m.Groups[1].Value;
                // الگوهایی با پسوند «(۱/۲)» و مشابه آن تعریف نمی‌شوند.
                if (Regex.IsMatch(name, "\\(\\d+/\\d+\\)$")) continue;
                sap.LoadPatterns.Add(name, MapLoadPatternType(m.Groups[2].Value), ParseD(m.Groups[3].Value, 0), true);
                autoPatterns.Add(name);
            }
            // The topmost story name becomes the default TOPSTORY for seismic rows. This call
            // comes after the patterns are added, because it reads the pattern list and edits rows
            // for those patterns.
            ApplyAutoSeismicUserCoefficients(sap, lp, top.Last().Item1, workDir);
            // Loads need both the created objects and the pattern names, so they come after both
            // have been defined.
            ApplyLoads(sap, txt, frameByAssign, areaByAssign, ptCoords, storyZ);

            ApplyMassSource(sap, SectionOf(txt, "MASS SOURCE"));
            ApplyResponseSpectrumFunctions(sap, SectionOf(txt, "FUNCTIONS"), workDir);
            // Load cases come after the patterns and spectrum functions they refer to, and
            // combinations come after the cases.
            ApplyLoadCases(sap, SectionOf(txt, "LOAD CASES"));
            ApplyLoadCombinations(sap, SectionOf(txt, "LOAD COMBINATIONS"), workDir);
            ApplyDesignCodes(sap, SectionOf(txt, "CONCRETE DESIGN PREFERENCES"), SectionOf(txt, "STEEL DESIGN PREFERENCES"));

            say("  4/4) ذخیرهٔ مدل تمیز ETABS 21 (ستون=" + rectCount + "، تیر=" + beamCount + "، دال=" + shellCount + "، دیوار=" + wallCount + ")…");
            // The final save is checked both by its return code and by the file on disk. Either
            // failure throws, so EnsureCleanEtabs21 reports it and writes no stamp.
            int finalSave = sap.File.Save(outEdb);
            if (finalSave != 0 || !File.Exists(outEdb))
                throw new InvalidOperationException("ذخیرهٔ مدل تمیز ETABS 21 ناموفق بود (saveRet=" + finalSave + ").");
        }

        // ====================================================================== بخش‌ها

        // ------------------------------------------------------------------ MATERIAL PROPERTIES
        static void BuildMaterials(cSapModel sap, string block, out string defConcrete, out string defSteel, out string defRebarLong, out string defRebarConf)
        {
            // The out values start at fixed names. Each is replaced by the first material of its
            // kind found in the text, or that fixed name is created with built-in properties at
            // the end.
            defConcrete = "C30"; defSteel = "S240"; defRebarLong = "AIII"; defRebarConf = "AII";
            var perName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            // Lines are grouped by material name in first-seen order and later joined with spaces.
            // Attributes spread over several lines of one material are therefore read together,
            // and for a repeated key the first occurrence wins.
            foreach (string line in SplitLines(block))
            {
                var m = Regex.Match(line, "MATERIAL\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                List<string> lst;
                if (!perName.TryGetValue(name, out lst)) { perName[name] = lst = new List<string>(); order.Add(name); }
                lst.Add(line);
            }
            string firstConc = null, firstSteel = null, firstLong = null, firstConf = null;
            foreach (string name in order)
            {
                string all = string.Join(" ", perName[name]);
                string tStr = SAttr(all, "TYPE", "Concrete");
                // Unknown or missing TYPE values map to Concrete.
                eMatType mt = MapMatType(tStr);
                sap.PropMaterial.SetMaterial(name, mt);
                // Isotropic defaults depend on the type. Concrete uses E 25000 and Poisson 0.2;
                // every other type uses E 200000 and 0.3. The thermal coefficient default also
                // differs.
                double E = DAttr(all, "E", mt == eMatType.Concrete ? 25000 : 200000);
                double U = DAttr(all, "U", mt == eMatType.Concrete ? 0.2 : 0.30);
                double A = DAttr(all, "A", mt == eMatType.Concrete ? 0.00001 : 0.00001170);
                sap.PropMaterial.SetMPIsotropic(name, E, U, A);
                double wpv = DAttr(all, "WEIGHTPERVOLUME", -1);
                // Unit weight is set only when WEIGHTPERVOLUME is positive; otherwise the material
                // keeps the weight SetMaterial gave it.
                if (wpv > 0) sap.PropMaterial.SetWeightAndMass(name, 1, wpv);

                if (mt == eMatType.Concrete)
                {
                    if (firstConc == null) firstConc = name;
                    double fc = DAttr(all, "FC", 25);
                    sap.PropMaterial.SetOConcrete_1(name, fc, false, 0, 1, 2, 0.0022, 0.0050, -0.1, 0, 0, 0);
                }
                else if (mt == eMatType.Rebar)
                {
                    // The first rebar found becomes the longitudinal default and the second the
                    // confinement default. Expected strengths default from the nominal ones, so FY
                    // 400 and FU 600 give FYE 500 and FUE 660.
                    if (firstLong == null) firstLong = name; else if (firstConf == null) firstConf = name;
                    double fy = DAttr(all, "FY", 400), fu = DAttr(all, "FU", 600);
                    double fye = DAttr(all, "FYE", fy * 1.25), fue = DAttr(all, "FUE", fu * 1.1);
                    sap.PropMaterial.SetORebar_1(name, fy, fu, fye, fue, 1, 1, 0.01, 0.09, -0.1, false, 0);
                }
                else if (mt == eMatType.Steel)
                {
                    if (firstSteel == null) firstSteel = name;
                    double fy = DAttr(all, "FY", 240), fu = DAttr(all, "FU", 370);
                    // Steel expected strengths default to 1.15 times nominal. FY 240 and FU 370
                    // give 276 and 425.5, the same values the steel fallback below uses.
                    double fye = DAttr(all, "FYE", fy * 1.15), fue = DAttr(all, "FUE", fu * 1.15);
                    sap.PropMaterial.SetOSteel_1(name, fy, fu, fye, fue, 1, 1, 0.015, 0.11, 0.17, -0.1, 0);
                }
            }
            // Each kind with no material in the text gets its fixed default name created here, so
            // the returned names refer to defined materials.
            if (firstConc != null) defConcrete = firstConc;
            else { sap.PropMaterial.SetMaterial(defConcrete, eMatType.Concrete); sap.PropMaterial.SetMPIsotropic(defConcrete, 25000, 0.2, 0.00001); sap.PropMaterial.SetOConcrete_1(defConcrete, 25, false, 0, 1, 2, 0.0022, 0.0050, -0.1, 0, 0, 0); }
            if (firstSteel != null) defSteel = firstSteel;
            else { sap.PropMaterial.SetMaterial(defSteel, eMatType.Steel); sap.PropMaterial.SetMPIsotropic(defSteel, 200000, 0.3, 0.0000117); sap.PropMaterial.SetOSteel_1(defSteel, 240, 370, 276, 425.5, 1, 1, 0.015, 0.11, 0.17, -0.1, 0); }
            // With only one rebar material, it serves for both longitudinal and confinement bars.
            if (firstLong != null) { defRebarLong = firstLong; defRebarConf = firstConf ?? firstLong; }
            else { sap.PropMaterial.SetMaterial(defRebarLong, eMatType.Rebar); sap.PropMaterial.SetMPIsotropic(defRebarLong, 200000, 0.3, 0.0000117); sap.PropMaterial.SetORebar_1(defRebarLong, 400, 600, 500, 660, 1, 1, 0.01, 0.09, -0.1, false, 0); defRebarConf = defRebarLong; }
        }

        // ------------------------------------------------------------------ FRAME SECTIONS + CONCRETE SECTIONS
        static HashSet<string> BuildFrameSections(
            cSapModel sap,
            string secBlock, string concSecBlock,
            string defConcrete, string defSteel, string defRebarLong, string defRebarConf,
            HashSet<string> usedSections)
        {
            // Names already created are skipped, so only the first FRAMESECTION line of a given
            // name counts.
            var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The filter applies only when the caller found at least one used section.
            bool useFilter = usedSections != null && usedSections.Count > 0;
            foreach (string line in SplitLines(secBlock))
            {
                var m = Regex.Match(line, "FRAMESECTION\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                if (created.Contains(name)) continue;
                if (useFilter && !usedSections.Contains(name)) continue;

                string shape = SAttr(line, "SHAPE", "");
                string material = SAttr(line, "MATERIAL", "");
                double D = DAttr(line, "D", 0);
                double B = DAttr(line, "B", 0);
                double TF = DAttr(line, "TF", 0), TW = DAttr(line, "TW", 0);
                // Flange sizes cascade: BF falls back to B, BFB to BF and TFB to TF. A symmetric
                // I-section therefore needs only D, BF (or B), TF and TW.
                double BF = DAttr(line, "BF", B), BFB = DAttr(line, "BFB", BF);
                double TFB = DAttr(line, "TFB", TF);
                // A shape containing Steel gets the default steel when no material is named; every
                // other shape gets the default concrete.
                bool isSteel = shape.IndexOf("Steel", StringComparison.OrdinalIgnoreCase) >= 0;
                if (string.IsNullOrWhiteSpace(material)) material = isSteel ? defSteel : defConcrete;

                // Shapes are tried in the order I/Wide Flange, Tube, Pipe, Circle, and each needs
                // its dimensions to be positive. A section that fails its shape's checks, or has
                // any other shape, ends up as a rectangle.
                if (shape.IndexOf("I/Wide Flange", StringComparison.OrdinalIgnoreCase) >= 0 && D > 0 && BF > 0 && TF > 0 && TW > 0)
                    sap.PropFrame.SetISection(name, material, D, BF, TF, TW, BFB > 0 ? BFB : BF, TFB > 0 ? TFB : TF);
                else if (shape.IndexOf("Tube", StringComparison.OrdinalIgnoreCase) >= 0 && D > 0 && B > 0 && TF > 0 && TW > 0)
                    sap.PropFrame.SetTube(name, material, D, B, TF, TW);
                else if (shape.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0 && D > 0 && TW > 0)
                    sap.PropFrame.SetPipe(name, material, D, TW);
                else if (shape.IndexOf("Circle", StringComparison.OrdinalIgnoreCase) >= 0 && D > 0)
                    sap.PropFrame.SetCircle(name, material, D);
                else
                {
                    // A rectangle missing either dimension tries to read its size from the name.
                    // C40X60 or B40X60 gives B 400 and D 600 by multiplying the digits by 10; with
                    // no such pattern the section is 400 by 400.
                    if (D <= 0 || B <= 0)
                    {
                        var mm = Regex.Match(name, "[BC](\\d+)X(\\d+)", RegexOptions.IgnoreCase);
                        if (mm.Success) { B = ParseD(mm.Groups[1].Value, 40) * 10; D = ParseD(mm.Groups[2].Value, 40) * 10; }
                        else { B = 400; D = 400; }
                    }
                    sap.PropFrame.SetRectangle(name, material, D, B);
                }
                created.Add(name);
            }

            // آرماتوربندی مقطع‌های بتنی (نام همان مقطع قاب).
            foreach (string line in SplitLines(concSecBlock))
            {
                var m = Regex.Match(line, "CONCRETESECTION\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                // Reinforcement is applied only to sections created above; names that were
                // filtered out or never defined are skipped.
                if (!created.Contains(name)) continue;
                string longMat = SAttr(line, "LONGBARMATERIAL", "").Trim();
                string confMat = SAttr(line, "CONFINEBARMATERIAL", "").Trim();
                if (string.IsNullOrWhiteSpace(longMat)) longMat = defRebarLong;
                if (string.IsNullOrWhiteSpace(confMat)) confMat = defRebarConf;
                string t = SAttr(line, "TYPE", "");
                if (t.Equals("Beam", StringComparison.OrdinalIgnoreCase))
                {
                    double cTop = DAttr(line, "COVERTOP", 60), cBot = DAttr(line, "COVERBOTTOM", 60);
                    double ati = DAttr(line, "ATI", 0), atj = DAttr(line, "ATJ", 0);
                    double abi = DAttr(line, "ABI", 0), abj = DAttr(line, "ABJ", 0);
                    try { sap.PropFrame.SetRebarBeam(name, longMat, confMat, cTop, cBot, ati, atj, abi, abj); } catch { }
                }
                else if (t.Equals("Column", StringComparison.OrdinalIgnoreCase))
                {
                    // The pattern text chooses the layout and bar counts. R-4-5 gives a
                    // rectangular layout with 4 and 5 passed as nX and nY, and C-12 gives a
                    // circular layout with 12 bars. Counts that are not matched keep 3, 3 and 8.
                    // The longitudinal and confinement bar sizes are fixed as 20 and 10.
                    string pattern = SAttr(line, "PATTERN", "R-3-3");
                    int pat = pattern.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? 2 : 1;   // Rectangular / Circular
                    int nX = 3, nY = 3, nC = 8;
                    var mR = Regex.Match(pattern, "R-(\\d+)-(\\d+)", RegexOptions.IgnoreCase);
                    if (mR.Success) { nX = (int)ParseD(mR.Groups[1].Value, 3); nY = (int)ParseD(mR.Groups[2].Value, 3); }
                    var mC = Regex.Match(pattern, "C-(\\d+)", RegexOptions.IgnoreCase);
                    if (mC.Success) nC = (int)ParseD(mC.Groups[1].Value, 8);
                    string tr = SAttr(line, "TRANSREINF", "TIES");
                    int shear = tr.Equals("SPIRAL", StringComparison.OrdinalIgnoreCase) ? 2 : 1;   // Ties / Spiral
                    // DESIGNCHECK CHECK makes the section a check section; any other value, or
                    // none, makes it a design section.
                    bool design = !SAttr(line, "DESIGNCHECK", "DESIGN").Equals("CHECK", StringComparison.OrdinalIgnoreCase);
                    double cover = DAttr(line, "COVER", 40);
                    double spacing = DAttr(line, "CONFINEBARSPACING", 150);
                    int nMaj = (int)DAttr(line, "NUMCONFINEBARS2", 3), nMin = (int)DAttr(line, "NUMCONFINEBARS3", 3);
                    try { sap.PropFrame.SetRebarColumn(name, longMat, confMat, pat, shear, cover, nC, nX, nY, "20", "10", spacing, nMaj, nMin, design); } catch { }
                }
            }
            return created;
        }

        // ------------------------------------------------------------------ SLAB/DECK/WALL PROPERTIES
        static void BuildAreaProperties(cSapModel sap, string slabBlock, string deckBlock, string wallBlock, string defConcrete, string defSteel)
        {
            // For slab lines, SLABTYPE chooses a plain, ribbed or waffle slab. Thickness defaults
            // to 200, and a missing material falls back to the default concrete.
            foreach (string line in SplitLines(slabBlock))
            {
                var m = Regex.Match(line, "SHELLPROP\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                string mat = SAttr(line, "MATERIAL", defConcrete);
                // SAttr returns an empty quoted value as an empty string rather than the default,
                // which is why blank is checked separately.
                if (string.IsNullOrWhiteSpace(mat)) mat = defConcrete;
                eShellType modeling = MapShellType(SAttr(line, "MODELINGTYPE", "ShellThin"));
                string stype = SAttr(line, "SLABTYPE", "Slab");
                double slabTh = DAttr(line, "SLABTHICKNESS", 200);
                if (stype.Equals("Waffle", StringComparison.OrdinalIgnoreCase))
                {
                    // بتن وافل: سقف پایین (مقدار سقف مثل SLABTHICKNESS) + جان قائم با پهنای تاج/کفه و فاصلهٔ محوری چشمه‌ها
                    sap.PropArea.SetSlab(name, eSlabType.Waffle, modeling, mat, slabTh);
                    sap.PropArea.SetSlabWaffle(name,
                        DAttr(line, "OVERALLDEPTH", 350),
                        slabTh,
                        DAttr(line, "SLABRIBWIDTHTOP", 150), DAttr(line, "SLABRIBWIDTHBOTTOM", 100),
                        DAttr(line, "SLABRIBSPACING1", 800), DAttr(line, "SLABRIBSPACING2", 800));
                }
                else if (stype.Equals("Ribbed", StringComparison.OrdinalIgnoreCase))
                {
                    sap.PropArea.SetSlab(name, eSlabType.Ribbed, modeling, mat, slabTh);
                    // Ribbed slabs take a single rib spacing (default 700) and a rib direction
                    // flag that defaults to 1.
                    sap.PropArea.SetSlabRibbed(name,
                        DAttr(line, "OVERALLDEPTH", 300), slabTh,
                        DAttr(line, "SLABRIBWIDTHTOP", 150), DAttr(line, "SLABRIBWIDTHBOTTOM", 100),
                        DAttr(line, "SLABRIBSPACING", 700), (int)DAttr(line, "SLABRIBPARALLELTOAXIS", 1));
                }
                else
                {
                    sap.PropArea.SetSlab(name, eSlabType.Slab, modeling, mat, slabTh);
                }
            }
            // Deck lines are always modelled as membranes. SolidSlab uses the slab depth, Unfilled
            // uses the default steel and the rib depth, and any other type becomes a filled deck
            // whose rib, stud and spacing values are written afterwards. Zero or negative depths
            // fall back to 150, 75 or 250 respectively.
            foreach (string line in SplitLines(deckBlock))
            {
                var m = Regex.Match(line, "SHELLPROP\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                string mat = SAttr(line, "CONCMATERIAL", defConcrete);
                if (string.IsNullOrWhiteSpace(mat)) mat = defConcrete;
                string dtype = SAttr(line, "DECKTYPE", "Filled");
                double slabD = DAttr(line, "DECKSLABDEPTH", 50);
                double ribD = DAttr(line, "DECKRIBDEPTH", 250);
                if (dtype.Equals("SolidSlab", StringComparison.OrdinalIgnoreCase))
                    sap.PropArea.SetDeck(name, eDeckType.SolidSlab, eShellType.Membrane, mat, slabD > 0 ? slabD : 150);
                else if (dtype.Equals("Unfilled", StringComparison.OrdinalIgnoreCase))
                    sap.PropArea.SetDeck(name, eDeckType.Unfilled, eShellType.Membrane, defSteel, ribD > 0 ? ribD : 75);
                else
                {
                    sap.PropArea.SetDeck(name, eDeckType.Filled, eShellType.Membrane, mat, ribD > 0 ? ribD : 250);
                    sap.PropArea.SetDeckFilled(name, slabD, ribD,
                        DAttr(line, "DECKRIBWIDTHTOP", 100), DAttr(line, "DECKRIBWIDTHBOTTOM", 100),
                        DAttr(line, "DECKRIBSPACING", 500),
                        DAttr(line, "DECKSHEARTHICKNESS", 1), DAttr(line, "DECKUNITWEIGHT", 0),
                        DAttr(line, "SHEARSTUDDIAM", 19), DAttr(line, "SHEARSTUDHEIGHT", 150), DAttr(line, "SHEARSTUDFU", 400));
                }
            }
            // Walls get specified-thickness properties, 250 thick when WALLTHICKNESS is missing.
            foreach (string line in SplitLines(wallBlock))
            {
                var m = Regex.Match(line, "SHELLPROP\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                string mat = SAttr(line, "MATERIAL", defConcrete);
                if (string.IsNullOrWhiteSpace(mat)) mat = defConcrete;
                eShellType modeling = MapShellType(SAttr(line, "MODELINGTYPE", "ShellThin"));
                double wallTh = DAttr(line, "WALLTHICKNESS", 250);
                sap.PropArea.SetWall(name, eWallPropType.Specified, modeling, mat, wallTh);
            }
        }

        // ------------------------------------------------------------------ POINT ASSIGN (تکیه‌گاه‌ها و دیافراگم گرهی)
        static void ApplyPointAssigns(cSapModel sap, string ptAssignBlock, Dictionary<string, double[]> ptCoords, Dictionary<string, double> storyZ, double baseElev)
        {
            // The point list is read after frames and areas were added. Each point's global
            // coordinates are cached once for the location matching below, and points whose
            // coordinates cannot be read are left out.
            int n = 0; string[] list = null;
            sap.PointObj.GetNameList(ref n, ref list);
            var all = new List<Tuple<string, double, double, double>>();
            foreach (string nm in list ?? new string[0])
            {
                double x = 0, y = 0, z = 0;
                if (sap.PointObj.GetCoordCartesian(nm, ref x, ref y, ref z, "Global") == 0)
                    all.Add(Tuple.Create(nm, x, y, z));
            }

            int restrained = 0;
            foreach (string line in SplitLines(ptAssignBlock))
            {
                var mm = Regex.Match(line, "POINTASSIGN\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                if (!mm.Success) continue;
                string include = mm.Groups[1].Value, story = mm.Groups[2].Value;
                double[] xy; double z;
                if (!ptCoords.TryGetValue(include, out xy) || !storyZ.TryGetValue(story, out z)) continue;
                // Created objects have new names, so text points are matched by location: the
                // nearest ETABS point within 2 model length units on every axis. Under N-mm units,
                // for example, that means within 2 mm.
                string fdot = FindPointAt(all, xy[0], xy[1], z);
                if (fdot == null) continue;

                string rest = SAttr(line, "RESTRAINT", "");
                if (!string.IsNullOrEmpty(rest))
                {
                    // RESTRAINT is a space-separated set of UX UY UZ RX RY RZ in any letter case.
                    // For example, UX UY UZ fixes the translations and leaves the rotations free.
                    var parts = new HashSet<string>(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                    bool[] barr = {
                        parts.Contains("UX"), parts.Contains("UY"), parts.Contains("UZ"), parts.Contains("RX"), parts.Contains("RY"), parts.Contains("RZ") };
                    sap.PointObj.SetRestraint(fdot, ref barr);
                    // Only restraints count here, so a line carrying only DIAPH leaves the base
                    // fallback below active.
                    restrained++;
                }
                string diaph = SAttr(line, "DIAPH", "");
                if (!string.IsNullOrEmpty(diaph)) { try { sap.PointObj.SetDiaphragm(fdot, eDiaphragmOption.DefinedDiaphragm, diaph); } catch { } }
            }

            // اگر هیچ تکیه‌گاهی اختصاص نیافت، پایهٔ ساختمان را ثابت کن
            if (restrained == 0)
            {
                // Fixed supports go to every cached point within 1 length unit of the base
                // elevation.
                bool[] barr = { true, true, true, true, true, true };
                foreach (var pt in all)
                    if (Math.Abs(pt.Item4 - baseElev) < 1.0) sap.PointObj.SetRestraint(pt.Item1, ref barr);
            }
        }

        /// <summary>
        /// Collects User Coefficient seismic lines by pattern name and writes them into the auto
        /// seismic database table by editing its CSV export. The first line of a name sets the
        /// stories, coefficient C (0.1), exponent K (1) and eccentricity (0.05); every line of that
        /// name adds its direction. Existing table rows with the same name are replaced, other rows
        /// are kept, and new names are appended. Without matching lines nothing is changed.
        /// </summary>
        static void ApplyAutoSeismicUserCoefficients(cSapModel sap, string lpBlock, string topStoryDefault, string workDir)
        {
            var rows = new Dictionary<string, SeismicRow>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in SplitLines(lpBlock))
            {
                var m = Regex.Match(line, "SEISMIC\\s+\"([^\"]+)\"\\s+\"User Coefficient\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                // الگوهایی با پسوند (۱/۱۲)، (۲/۱۲) و مانند آن در جدول زلزله ثبت نمی‌شوند.
                if (Regex.IsMatch(name, "\\(\\d+/\\d+\\)$")) continue;
                SeismicRow row;
                if (!rows.TryGetValue(name, out row))
                {
                    row = new SeismicRow
                    {
                        Name = name,
                        TopStory = SAttr(line, "TOPSTORY", topStoryDefault),
                        BottomStory = SAttr(line, "BOTTOMSTORY", "Base"),
                        C = DAttr(line, "SHEARCOEFF", 0.1),
                        K = DAttr(line, "HEIGHTEXPONENT", 1),
                        Ecc = DAttr(line, "ECCEN", 0.05)
                    };
                    rows[name] = row;
                }
                string dir = SAttr(line, "DIR", "").ToUpperInvariant();
                // Recognised DIR values each set one flag. Unrecognised text that contains X, or
                // failing that Y, sets the plain direction.
                if (dir == "X") row.X = true;
                else if (dir == "X+ECC" || dir == "X+E" || dir == "X PLUS ECC") row.XPlus = true;
                else if (dir == "X-ECC" || dir == "X-E" || dir == "X MINUS ECC") row.XMinus = true;
                else if (dir == "Y") row.Y = true;
                else if (dir == "Y+ECC" || dir == "Y+E" || dir == "Y PLUS ECC") row.YPlus = true;
                else if (dir == "Y-ECC" || dir == "Y-E" || dir == "Y MINUS ECC") row.YMinus = true;
                else if (dir.Contains("X")) row.X = true;
                else if (dir.Contains("Y")) row.Y = true;
                // While no direction has been set for the pattern, the name decides: Y if it
                // contains Y and no X, otherwise X. Example: EQY becomes a Y load, while EQXY and
                // EQ become X loads.
                if (!row.X && !row.XPlus && !row.XMinus && !row.Y && !row.YPlus && !row.YMinus)
                {
                    if (name.IndexOf("Y", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("X", StringComparison.OrdinalIgnoreCase) < 0)
                        row.Y = true;
                    else row.X = true;
                }
            }
            if (rows.Count == 0) return;

            // جدول بار خودکار را ویرایش کن
            int nPat = 0; string[] patList = null;
            // Every defined pattern is marked for display before the table is fetched.
            sap.LoadPatterns.GetNameList(ref nPat, ref patList);
            if (patList != null && patList.Length > 0)
            {
                string[] selected = patList;
                sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref selected);
            }

            string csvPath = Path.Combine(workDir, "auto_seismic_init.csv");
            int ts = 0;
            // The table is exported to a CSV in the work folder. Its return code is not used; only
            // the file's presence decides between merging and writing from scratch.
            sap.DatabaseTables.GetTableForEditingCSVFile("Load Pattern Definitions - Auto Seismic - User Coefficient", "", ref ts, csvPath, ",");

            var outLines = new List<string>();
            if (File.Exists(csvPath))
            {
                var existing = File.ReadAllLines(csvPath);
                if (existing.Length > 0) outLines.Add(existing[0]);
                var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < existing.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(existing[i])) continue;
                    string[] parts = existing[i].Split(',');
                    // The first field, trimmed and unquoted, is compared case-insensitively with
                    // the collected pattern names.
                    string nm = parts.Length > 0 ? parts[0].Trim().Trim('"') : "";
                    SeismicRow r;
                    if (rows.TryGetValue(nm, out r))
                    {
                        outLines.Add(FormatSeismicCsvRow(r));
                        done.Add(nm);
                    }
                    else outLines.Add(existing[i]);
                }
                foreach (var kv in rows)
                {
                    if (!done.Contains(kv.Key)) outLines.Add(FormatSeismicCsvRow(kv.Value));
                }
            }
            else
            {
                // Without an exported file, a sixteen-column header matching FormatSeismicCsvRow
                // is written instead.
                outLines.Add("Name,Is Auto Load,X Dir?,X Dir Plus Ecc?,X Dir Minus Ecc?,Y Dir?,Y Dir Plus Ecc?,Y Dir Minus Ecc?,Ecc Ratio,Top Story,Bottom Story,Ecc Overwrite Story,Ecc Overwrite Diaphragm,Ecc Overwrite Length,C,K");
                foreach (var kv in rows) outLines.Add(FormatSeismicCsvRow(kv.Value));
            }
            File.WriteAllLines(csvPath, outLines.ToArray());

            sap.DatabaseTables.SetTableForEditingCSVFile("Load Pattern Definitions - Auto Seismic - User Coefficient", ref ts, csvPath, ",");
            int diag = 0, eRows = 0, iErr = 0, nErr = 0; string fatal = "";
            sap.DatabaseTables.ApplyEditedTables(true, ref diag, ref eRows, ref iErr, ref nErr, ref fatal);
        }

        /// <summary>
        /// Produces one sixteen-field row: the name, No for the auto-load column, six Yes/No
        /// direction flags, the eccentricity, top and bottom story, three empty overwrite fields,
        /// and then C and K. Numbers use the invariant culture, so 0.05 is written as 0.05 on every
        /// machine.
        /// </summary>
        static string FormatSeismicCsvRow(SeismicRow r)
        {
            return string.Format(CI, "{0},No,{1},{2},{3},{4},{5},{6},{7:0.####},{8},{9},,,,{10:0.#####},{11:0.#####}",
                r.Name,
                r.X ? "Yes" : "No", r.XPlus ? "Yes" : "No", r.XMinus ? "Yes" : "No",
                r.Y ? "Yes" : "No", r.YPlus ? "Yes" : "No", r.YMinus ? "Yes" : "No",
                r.Ecc, r.TopStory, r.BottomStory, r.C, r.K);
        }

        /// <summary>
        /// Holds one seismic pattern gathered from possibly several text lines; its direction flags
        /// accumulate across those lines.
        /// </summary>
        class SeismicRow
        {
            public string Name, TopStory, BottomStory;
            public bool X, XPlus, XMinus, Y, YPlus, YMinus;
            public double C, K, Ecc;
        }

        // ------------------------------------------------------------------ بارهای اعمال‌شده

        static void ApplyLoads(cSapModel sap, string txt, Dictionary<string, string> frameMap, Dictionary<string, string> areaMap, Dictionary<string, double[]> ptCoords, Dictionary<string, double> storyZ)
        {
            // پروفایل‌های بار یکنواخت پوسته ("SHELL UNIFORM LOAD SETS")
            var sets = new Dictionary<string, List<Tuple<string, double>>>(StringComparer.OrdinalIgnoreCase);
            // Each SHELLUNIFORMLOADSET line adds one pattern and value to its named set, so one
            // set can carry several patterns.
            foreach (Match m in Regex.Matches(SectionOf(txt, "SHELL UNIFORM LOAD SETS"), "SHELLUNIFORMLOADSET\\s+\"([^\"]+)\"\\s+LOADPAT\\s+\"([^\"]+)\"\\s+VALUE\\s+([0-9.\\-+Ee]+)"))
            {
                List<Tuple<string, double>> lst;
                if (!sets.TryGetValue(m.Groups[1].Value, out lst)) sets[m.Groups[1].Value] = lst = new List<Tuple<string, double>>();
                lst.Add(Tuple.Create(m.Groups[2].Value, ParseD(m.Groups[3].Value, 0)));
            }

            foreach (string line in SplitLines(SectionOf(txt, "FRAME OBJECT LOADS")))
            {
                var m = Regex.Match(line, "LINELOAD\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string fr;
                // Loads reach objects only through the name|story map filled while frames were
                // created. Loads on skipped or failed members are therefore dropped.
                if (!frameMap.TryGetValue(m.Groups[1].Value + "|" + m.Groups[2].Value, out fr)) continue;
                string lc = SAttr(line, "LC", ""); if (string.IsNullOrEmpty(lc)) continue;
                string lt = SAttr(line, "TYPE", "UNIFF").ToUpperInvariant();
                int dir = MapFrameLoadDir(SAttr(line, "DIR", "GRAV"));
                // UNIFF becomes a distributed force between relative distances RD1 and RD2,
                // default 0 to 1 (the whole length). FVAL1 and FVAL2 default to FVAL, which gives
                // a uniform load. POINTF becomes a point force at RD, default 0.5 (mid-span). Both
                // are added to existing loads rather than replacing them, and other load types are
                // ignored.
                if (lt == "UNIFF")
                {
                    double fv = DAttr(line, "FVAL", 0);
                    double r1 = DAttr(line, "RD1", 0), r2 = DAttr(line, "RD2", 1);
                    double f1 = DAttr(line, "FVAL1", fv), f2 = DAttr(line, "FVAL2", fv);
                    sap.FrameObj.SetLoadDistributed(fr, lc, 1, dir, r1, r2, f1, f2, "Global", true, false, eItemType.Objects);
                }
                else if (lt == "POINTF")
                {
                    double fv = DAttr(line, "FVAL", 0), rd = DAttr(line, "RD", 0.5);
                    sap.FrameObj.SetLoadPoint(fr, lc, 1, dir, rd, fv, "Global", true, false, eItemType.Objects);
                }
            }

            // بار مسطح پوسته
            foreach (string line in SplitLines(SectionOf(txt, "SHELL OBJECT LOADS")))
            {
                var m = Regex.Match(line, "AREALOAD\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string fr;
                if (!areaMap.TryGetValue(m.Groups[1].Value + "|" + m.Groups[2].Value, out fr)) continue;
                var om = Regex.Match(line, "TYPE\\s+\"UNIFLOADSET\"\\s+\"([^\"]+)\"");
                // A load-set reference applies each of the set's patterns to the area in direction
                // 10, the gravity code the direction mappers use. A plain UNIFF line uses its own
                // LC and DIR instead.
                if (om.Success)
                {
                    List<Tuple<string, double>> lst;
                    if (sets.TryGetValue(om.Groups[1].Value, out lst))
                        foreach (var s in lst) sap.AreaObj.SetLoadUniform(fr, s.Item1, s.Item2, 10, false, "Global");
                }
                else if (Regex.Match(line, "TYPE\\s+\"UNIFF\"").Success)
                {
                    string lc = SAttr(line, "LC", ""); double fv = DAttr(line, "FVAL", 0);
                    int dir = MapAreaLoadDir(SAttr(line, "DIR", "GRAV"));
                    if (!string.IsNullOrEmpty(lc)) sap.AreaObj.SetLoadUniform(fr, lc, fv, dir, false, "Global");
                }
            }

            // بار نقطه‌ای
            string loadStoryBlock = SectionOf(txt, "POINT OBJECT LOADS");
            // The point list is read only when point loads exist. It is read again here rather
            // than reused, so it covers every object added so far.
            if (loadStoryBlock.IndexOf("POINTLOAD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int n = 0; string[] list = null;
                sap.PointObj.GetNameList(ref n, ref list);
                var all = new List<Tuple<string, double, double, double>>();
                foreach (string nm in list ?? new string[0])
                {
                    double x = 0, y = 0, z = 0;
                    if (sap.PointObj.GetCoordCartesian(nm, ref x, ref y, ref z, "Global") == 0)
                        all.Add(Tuple.Create(nm, x, y, z));
                }
                foreach (string line in SplitLines(loadStoryBlock))
                {
                    var m = Regex.Match(line, "POINTLOAD\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");
                    if (!m.Success) continue;
                    double[] xy; double z;
                    if (!ptCoords.TryGetValue(m.Groups[1].Value, out xy) || !storyZ.TryGetValue(m.Groups[2].Value, out z)) continue;
                    // Text points are matched to ETABS points by location, as for supports.
                    // Unmatched points and lines without LC are skipped.
                    string fdot = FindPointAt(all, xy[0], xy[1], z);
                    string lc = SAttr(line, "LC", "");
                    if (fdot == null || string.IsNullOrEmpty(lc)) continue;
                    double fx = DAttr(line, "FX", 0), fy = DAttr(line, "FY", 0), fz = DAttr(line, "FZ", 0);
                    double mx = DAttr(line, "MX", 0), my = DAttr(line, "MY", 0), mz = DAttr(line, "MZ", 0);
                    // The six components are in the order FX FY FZ MX MY MZ, each defaulting to 0,
                    // and they are added to any existing point load.
                    double[] vals = { fx, fy, fz, mx, my, mz };
                    sap.PointObj.SetLoadForce(fdot, lc, ref vals, false, "Global");
                }
            }
        }

        // ------------------------------------------------------------------ جرم لرزه‌ای

        static void ApplyMassSource(cSapModel sap, string massBlock)
        {
            // An empty section leaves the model's mass source untouched.
            if (string.IsNullOrWhiteSpace(massBlock)) return;
            bool inclElements = false, inclAdded = false, inclLoads = true;
            var patList = new List<string>(); var patFactors = new List<double>();
            foreach (string line in SplitLines(massBlock))
            {
                // MASSSOURCELOAD is tested first because MASSSOURCE is part of it; in the other
                // order every load line would be read as a settings line.
                if (line.IndexOf("MASSSOURCELOAD", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var m = Regex.Match(line, "MASSSOURCELOAD\\s+\"[^\"]+\"\\s+\"([^\"]+)\"\\s+([0-9.\\-+Ee]+)");
                    if (m.Success) { patList.Add(m.Groups[1].Value); patFactors.Add(ParseD(m.Groups[2].Value, 1)); }
                }
                else if (line.IndexOf("MASSSOURCE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    inclElements = SAttr(line, "INCLUDEELEMENTS", "No").Equals("Yes", StringComparison.OrdinalIgnoreCase);
                    inclAdded = SAttr(line, "INCLUDEADDEDMASS", "No").Equals("Yes", StringComparison.OrdinalIgnoreCase);
                    inclLoads = SAttr(line, "INCLUDELOADS", "Yes").Equals("Yes", StringComparison.OrdinalIgnoreCase);
                }
            }
            // The mass source is written only when some pattern is listed or element or added mass
            // is included; errors are swallowed.
            if (patList.Count > 0 || inclElements || inclAdded)
            {
                string[] lnames = patList.ToArray();
                double[] lfac = patFactors.ToArray();
                try { sap.PropMaterial.SetMassSource_1(ref inclElements, ref inclAdded, ref inclLoads, lnames.Length, ref lnames, ref lfac); } catch { }
            }
        }

        // ------------------------------------------------------------------ محورها (جدول داده‌ها)
        static void ApplyGrids(cSapModel sap, string gridBlock, string workDir)
        {
            if (string.IsNullOrWhiteSpace(gridBlock)) return;
            var rows = new List<string>();
            foreach (string line in SplitLines(gridBlock))
            {
                // Example: GRID "G1" LABEL "A" DIR "X" COORD 0 gives the row G1,X
                // (Cartesian),A,0,End,Yes, using bubble End and visible Yes when those attributes
                // are absent. Any direction other than X is written as Y (Cartesian).
                var m = Regex.Match(line, "GRID\\s+\"([^\"]+)\"\\s+LABEL\\s+\"([^\"]+)\"\\s+DIR\\s+\"([^\"]+)\"\\s+COORD\\s+([0-9.\\-+Ee]+)");
                if (!m.Success) continue;
                string name = m.Groups[1].Value, label = m.Groups[2].Value;
                string line2d = m.Groups[3].Value.ToUpperInvariant() == "X" ? "X (Cartesian)" : "Y (Cartesian)";
                double coord = ParseD(m.Groups[4].Value, 0);
                string visible = SAttr(line, "VISIBLE", "Yes");
                string bubble = SAttr(line, "BUBBLELOC", "End");
                rows.Add(string.Format(CI, "{0},{1},{2},{3:0.####},{4},{5}", name, line2d, label, coord, bubble, visible));
            }
            if (rows.Count == 0) return;
            try
            {
                string csvPath = Path.Combine(workDir, "grids.csv");
                int tableVersion = 0;
                // Only the exported header line is kept, and the rows built from the text follow
                // it. Any failure in the table round trip is swallowed.
                if (sap.DatabaseTables.GetTableForEditingCSVFile("Grid Definitions - Grid Lines", "", ref tableVersion, csvPath, ",") == 0 && File.Exists(csvPath))
                {
                    var headerLine = File.ReadAllLines(csvPath).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(headerLine))
                    {
                        var outLines = new List<string>();
                        outLines.Add(headerLine);
                        outLines.AddRange(rows);
                        File.WriteAllLines(csvPath, outLines.ToArray());
                        sap.DatabaseTables.SetTableForEditingCSVFile("Grid Definitions - Grid Lines", ref tableVersion, csvPath, ",");
                        int diag = 0, eRows = 0, iErr = 0, nErr = 0;
                        string fatal = "";
                        sap.DatabaseTables.ApplyEditedTables(true, ref diag, ref eRows, ref iErr, ref nErr, ref fatal);
                    }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ جدول توابع طیفی پاسخ و کم‌میرایی
        static void ApplyResponseSpectrumFunctions(cSapModel sap, string funcBlock, string workDir)
        {
            if (string.IsNullOrWhiteSpace(funcBlock)) return;
            var damping = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var points = new Dictionary<string, List<Tuple<double, double>>>(StringComparer.OrdinalIgnoreCase);
            // A FUNCTION line with FUNCTYPE SPECTRUM starts a function and sets its damping (0.05
            // by default). Later FUNCTION lines of the same name add TIMEVAL pairs, while lines
            // for a name seen before its SPECTRUM line are ignored. Example: TIMEVAL "0 0.2 0.5
            // 0.35" adds (0, 0.2) and (0.5, 0.35); an odd trailing token is dropped.
            foreach (string line in SplitLines(funcBlock))
            {
                var m = Regex.Match(line, "FUNCTION\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                if (SAttr(line, "FUNCTYPE", "").Equals("SPECTRUM", StringComparison.OrdinalIgnoreCase))
                {
                    damping[name] = DAttr(line, "DAMPRATIO", 0.05);
                    if (!points.ContainsKey(name)) points[name] = new List<Tuple<double, double>>();
                }
                else if (points.ContainsKey(name))
                {
                    string tv = SAttr(line, "TIMEVAL", "");
                    if (string.IsNullOrWhiteSpace(tv)) continue;
                    var toks = tv.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i + 1 < toks.Length; i += 2)
                        points[name].Add(Tuple.Create(ParseD(toks[i], 0), ParseD(toks[i + 1], 0)));
                }
            }
            if (points.Count == 0) return;

            // جدول‌های «تابع ← پاسخ طیفی ← تعریف‌شده کاربر» را با ویرایش جدول (CSV) پر کن
            try
            {
                string csvPath = Path.Combine(workDir, "rs_funcs.csv");
                int tableVersion = 0;
                if (sap.DatabaseTables.GetTableForEditingCSVFile("Functions - Response Spectrum - User Defined", "", ref tableVersion, csvPath, ",") == 0 && File.Exists(csvPath))
                {
                    var lines = File.ReadAllLines(csvPath).ToList();
                    if (lines.Count == 0) return;
                    var outLines = new List<string>(lines);
                    // The column count comes from the exported header. Existing rows are kept and
                    // the new rows are appended after them.
                    int nCols = lines[0].Split(',').Length;
                    foreach (var kv in points)
                    {
                        double damp = damping.ContainsKey(kv.Key) ? damping[kv.Key] : 0.05;
                        for (int i = 0; i < kv.Value.Count; i++)
                        {
                            var p = kv.Value[i];
                            // Damping appears only on the first row of each function, and every
                            // row is padded with commas to the header's width. Example: with a
                            // six-column header, function F gives F,0,0.2,0.05,, for its first
                            // point and F,0.5,0.35,,, for its next.
                            string row = string.Format(CI, "{0},{1:0.#####},{2:0.#####},{3}", kv.Key, p.Item1, p.Item2,
                                i == 0 ? damp.ToString("0.####", CI) : "");
                            for (int k = 4; k < nCols; k++) row += ",";
                            outLines.Add(row);
                        }
                    }
                    File.WriteAllLines(csvPath, outLines.ToArray());
                    sap.DatabaseTables.SetTableForEditingCSVFile("Functions - Response Spectrum - User Defined", ref tableVersion, csvPath, ",");
                    int diag = 0, eRows = 0, iErr = 0, nErr = 0;
                    string fatal = "";
                    sap.DatabaseTables.ApplyEditedTables(true, ref diag, ref eRows, ref iErr, ref nErr, ref fatal);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ حالت‌های بارگذاری (LOAD CASES)
        static void ApplyLoadCases(cSapModel sap, string lcBlock)
        {
            if (string.IsNullOrWhiteSpace(lcBlock)) return;
            var cases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var caseOrder = new List<string>();
            // Lines are grouped per case name in first-seen order. The joined text supplies
            // case-wide attributes, while the separate lines supply the load entries.
            foreach (string line in SplitLines(lcBlock))
            {
                var m = Regex.Match(line, "LOADCASE\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                List<string> lst;
                if (!cases.TryGetValue(name, out lst)) { cases[name] = lst = new List<string>(); caseOrder.Add(name); }
                lst.Add(line);
            }
            foreach (string name in caseOrder)
            {
                var lst = cases[name];
                string all = string.Join(" ", lst);
                string type = SAttr(all, "TYPE", "");
                // Modal - Eigen is matched as a substring and the other two types exactly; any
                // other type produces no case. Mode counts default to 12 maximum and 1 minimum,
                // and non-positive values fall back to those numbers.
                if (type.IndexOf("Modal - Eigen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        sap.LoadCases.ModalEigen.SetCase(name);
                        int maxModes = (int)DAttr(all, "MAXMODES", 12); int minModes = (int)DAttr(all, "MINMODES", 1);
                        sap.LoadCases.ModalEigen.SetNumberModes(name, maxModes > 0 ? maxModes : 12, minModes > 0 ? minModes : 1);
                    }
                    catch { }
                }
                else if (type.Equals("Linear Static", StringComparison.OrdinalIgnoreCase))
                {
                    var lt = new List<string>(); var ln = new List<string>(); var sf = new List<double>();
                    foreach (string line in lst)
                    {
                        var lm = Regex.Match(line, "LOADPAT\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                        // Each LOADPAT entry becomes a Load item with its scale factor, default 1.
                        // A linear static case with no entries is not created.
                        if (lm.Success) { lt.Add("Load"); ln.Add(lm.Groups[1].Value); sf.Add(ParseD(lm.Groups[2].Value, 1)); }
                    }
                    if (ln.Count > 0)
                    {
                        try
                        {
                            sap.LoadCases.StaticLinear.SetCase(name);
                            string[] lts = lt.ToArray(), lns = ln.ToArray(); double[] sfs = sf.ToArray();
                            sap.LoadCases.StaticLinear.SetLoads(name, lns.Length, ref lts, ref lns, ref sfs);
                        }
                        catch { }
                    }
                }
                else if (type.Equals("Response Spectrum", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The modal case defaults to Modal and the eccentricity ratio to 0.05.
                        // Each ACCEL entry, such as ACCEL "U1" FUNC "RS" SF 9.81, adds that load
                        // name with that function and scale factor, in the global system with
                        // angle 0.
                        sap.LoadCases.ResponseSpectrum.SetCase(name);
                        string modalCase = SAttr(all, "MODALCASE", "Modal");
                        if (!string.IsNullOrEmpty(modalCase)) sap.LoadCases.ResponseSpectrum.SetModalCase(name, modalCase);
                        double ecc = DAttr(all, "ECCENRATIOTYPICAL", 0.05);
                        sap.LoadCases.ResponseSpectrum.SetEccentricity(name, ecc);
                        var f = new List<string>(); var fu = new List<string>(); var sfs = new List<double>(); var cdir = new List<string>(); var nonzero = new List<double>();
                        foreach (string line in lst)
                        {
                            var am = Regex.Match(line, "ACCEL\\s+\"([^\"]+)\"\\s+FUNC\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                            if (am.Success)
                            {
                                f.Add(am.Groups[1].Value); fu.Add(am.Groups[2].Value);
                                sfs.Add(ParseD(am.Groups[3].Value, 1)); cdir.Add("Global"); nonzero.Add(0);
                            }
                        }
                        if (f.Count > 0)
                        {
                            string[] fa = f.ToArray(), fua = fu.ToArray(); double[] sa = sfs.ToArray(); string[] ca = cdir.ToArray(); double[] na = nonzero.ToArray();
                            sap.LoadCases.ResponseSpectrum.SetLoads(name, fa.Length, ref fa, ref fua, ref sa, ref ca, ref na);
                        }
                    }
                    catch { }
                }
            }
        }

        // ------------------------------------------------------------------ ترکیب‌های بار (LOAD COMBINATIONS)
        static void ApplyLoadCombinations(cSapModel sap, string comboBlock, string workDir)
        {
            if (string.IsNullOrWhiteSpace(comboBlock)) return;
            var combos = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var comboOrder = new List<string>();
            // Lines are grouped per combination name in first-seen order.
            foreach (string line in SplitLines(comboBlock))
            {
                var m = Regex.Match(line, "COMBO\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                string name = m.Groups[1].Value;
                List<string> lst;
                if (!combos.TryGetValue(name, out lst)) { combos[name] = lst = new List<string>(); comboOrder.Add(name); }
                lst.Add(line);
            }
            if (comboOrder.Count == 0) return;

            // ابتدا جدول ترکیب‌ها (CSV)؛ اگر اعمال آن ناموفق بود، تعریف مستقیم با API.
            try
            {
                string csvPath = Path.Combine(workDir, "load_combos.csv");
                int tableVersion = 0;
                if (sap.DatabaseTables.GetTableForEditingCSVFile("Load Combination Definitions", "", ref tableVersion, csvPath, ",") == 0 && File.Exists(csvPath))
                {
                    var lines = File.ReadAllLines(csvPath).ToList();
                    if (lines.Count > 0)
                    {
                        var outLines = new List<string>(lines);
                        // Columns are found by header name, so their order in the export does not
                        // matter. Name, Load Name and SF must be present; Type and Is Auto are
                        // optional.
                        var hdr = lines[0].Split(',').Select(h => h.Trim().Trim('"')).ToArray();
                        int nCols = hdr.Length;
                        int idxName = Array.FindIndex(hdr, h => h.Equals("Name", StringComparison.OrdinalIgnoreCase));
                        int idxType = Array.FindIndex(hdr, h => h.Equals("Type", StringComparison.OrdinalIgnoreCase));
                        int idxAuto = Array.FindIndex(hdr, h => h.Equals("Is Auto", StringComparison.OrdinalIgnoreCase));
                        int idxLoad = Array.FindIndex(hdr, h => h.Equals("Load Name", StringComparison.OrdinalIgnoreCase));
                        int idxSf = Array.FindIndex(hdr, h => h.Equals("SF", StringComparison.OrdinalIgnoreCase));
                        if (idxName >= 0 && idxLoad >= 0 && idxSf >= 0)
                        {
                            foreach (string name in comboOrder)
                            {
                                var lst = combos[name];
                                string all = string.Join(" ", lst);
                                string type = SAttr(all, "TYPE", "Linear Add");
                                if (string.IsNullOrWhiteSpace(type)) type = "Linear Add";
                                // Example: C1 with lines LOADCASE "Dead" SF 1.2 and LOADCASE
                                // "Live" SF 1.6 gives two rows for C1. Only the first row carries
                                // Type and Is Auto No, and the second leaves those cells blank.
                                bool firstLine = true;
                                foreach (string rawLine in lst)
                                {
                                    string loadName = null; double sf = 1;
                                    var lm = Regex.Match(rawLine, "LOADCASE\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                                    if (lm.Success) { loadName = lm.Groups[1].Value; sf = ParseD(lm.Groups[2].Value, 1); }
                                    else
                                    {
                                        var cm = Regex.Match(rawLine, "LOADCOMBO\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                                        if (cm.Success) { loadName = cm.Groups[1].Value; sf = ParseD(cm.Groups[2].Value, 1); }
                                    }
                                    // Lines without a LOADCASE or LOADCOMBO entry produce no row.
                                    if (string.IsNullOrEmpty(loadName)) continue;
                                    string[] row = new string[nCols];
                                    for (int i = 0; i < nCols; i++) row[i] = "";
                                    row[idxName] = CsvEsc(name);
                                    if (firstLine)
                                    {
                                        if (idxType >= 0) row[idxType] = CsvEsc(type);
                                        if (idxAuto >= 0) row[idxAuto] = "No";
                                    }
                                    row[idxLoad] = CsvEsc(loadName);
                                    row[idxSf] = sf.ToString("0.#####", CI);
                                    outLines.Add(string.Join(",", row));
                                    firstLine = false;
                                }
                            }
                        }
                        File.WriteAllLines(csvPath, outLines.ToArray());
                        sap.DatabaseTables.SetTableForEditingCSVFile("Load Combination Definitions", ref tableVersion, csvPath, ",");
                        int diag = 0, eRows = 0, iErr = 0, nErr = 0; string fatal = "";
                        int rc = sap.DatabaseTables.ApplyEditedTables(true, ref diag, ref eRows, ref iErr, ref nErr, ref fatal);
                        // The table route counts as done only when the apply call returns 0 and
                        // its first two reported counts are zero. Otherwise, or after any
                        // exception, the combinations are defined one by one through the API
                        // below.
                        if (rc == 0 && diag == 0 && eRows == 0) return;
                    }
                }
            }
            catch { }

            // Type codes passed to RespCombo.Add are Envelope 1, any type containing Abs 2, SRSS 3
            // and everything else 0. Entries referring to a case or to another combination are
            // then added with their scale factors.
            foreach (string name in comboOrder)
            {
                var lst = combos[name];
                string all = string.Join(" ", lst);
                string type = SAttr(all, "TYPE", "Linear Add");
                int ctype = 0;
                if (type.Equals("Envelope", StringComparison.OrdinalIgnoreCase)) ctype = 1;
                else if (type.IndexOf("Abs", StringComparison.OrdinalIgnoreCase) >= 0) ctype = 2;
                else if (type.Equals("SRSS", StringComparison.OrdinalIgnoreCase)) ctype = 3;
                try
                {
                    sap.RespCombo.Add(name, ctype);
                    foreach (string line in lst)
                    {
                        var lm = Regex.Match(line, "LOADCASE\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                        if (lm.Success)
                        {
                            eCNameType t = eCNameType.LoadCase;
                            sap.RespCombo.SetCaseList_1(name, ref t, lm.Groups[1].Value, 0, ParseD(lm.Groups[2].Value, 1));
                            continue;
                        }
                        var cm = Regex.Match(line, "LOADCOMBO\\s+\"([^\"]+)\"\\s+SF\\s+([0-9.\\-+Ee]+)");
                        if (cm.Success)
                        {
                            eCNameType t = eCNameType.LoadCombo;
                            sap.RespCombo.SetCaseList_1(name, ref t, cm.Groups[1].Value, 0, ParseD(cm.Groups[2].Value, 1));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes.
        /// Dead,Live becomes "Dead,Live", and null or empty input gives an empty field.
        /// </summary>
        static string CsvEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ------------------------------------------------------------------ آیین‌نامه‌های طراحی – بتن و فولاد
        static void ApplyDesignCodes(cSapModel sap, string concPref, string steelPref)
        {
            // Codes are passed exactly as named in the preference sections. A missing CODE leaves
            // the current code, and names ETABS rejects are ignored.
            string con = SAttr(concPref, "CODE", "");
            if (!string.IsNullOrWhiteSpace(con)) { try { sap.DesignConcrete.SetCode(con); } catch { } }
            string ste = SAttr(steelPref, "CODE", "");
            if (!string.IsNullOrWhiteSpace(ste)) { try { sap.DesignSteel.SetCode(ste); } catch { } }
        }

        // ------------------------------------------------------------------ RELEASE خطی -- مفصل در انتهاهای تیر یا ستون
        static void ApplyFrameReleases(cSapModel sap, string uname, string rel)
        {
            var parts = new HashSet<string>(rel.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            bool[] releaseI = {
                parts.Contains("P") || parts.Contains("PI"), parts.Contains("V2I"), parts.Contains("V3I"),
                parts.Contains("TI") || parts.Contains("T"), parts.Contains("M2I"), parts.Contains("M3I") };
            bool[] releaseJ = {
                parts.Contains("PJ"), parts.Contains("V2J"), parts.Contains("V3J"),
                parts.Contains("TJ"), parts.Contains("M2J"), parts.Contains("M3J") };
            double[] zero = { 0, 0, 0, 0, 0, 0 };
            try { sap.FrameObj.SetReleases(uname, ref releaseI, ref releaseJ, ref zero, ref zero, eItemType.Objects); } catch { }
        }

        // ====================================================================== ابزارهای عمومی کمکی

        static string FindPointAt(List<Tuple<string, double, double, double>> pts, double x, double y, double z)
        {
            // The nearest point among those within 2 units on each axis wins.
            string best = null; double bestD = double.MaxValue;
            // Example: for a target at (1000, 0, 3000), candidates at (1001, 0, 3000) and (1000,
            // 1.5, 3000) have squared distances 1 and 2.25, so the first wins. A point exactly 2
            // units off on any axis is excluded, and a tie keeps the earlier point.
            foreach (var p in pts)
                if (Math.Abs(p.Item2 - x) < 2 && Math.Abs(p.Item3 - y) < 2 && Math.Abs(p.Item4 - z) < 2)
                {
                    double d = (p.Item2 - x) * (p.Item2 - x) + (p.Item3 - y) * (p.Item3 - y) + (p.Item4 - z) * (p.Item4 - z);
                    if (d < bestD) { bestD = d; best = p.Item1; }
                }
            return best;
        }

        static eUnits ParseUnits(string ctrlBlock)
        {
            // Reads the first UNITS "force" "length" pair case-insensitively. A pair not listed
            // below, or a missing UNITS line, gives N-mm-C. Returned units use Celsius except the
            // pound and kip pairs, which use Fahrenheit.
            var m = Regex.Match(ctrlBlock, "UNITS\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return eUnits.N_mm_C;
            string f = m.Groups[1].Value.Trim().ToUpperInvariant(), l = m.Groups[2].Value.Trim().ToUpperInvariant();
            if (f == "N" && l == "MM") return eUnits.N_mm_C;
            if (f == "N" && l == "M") return eUnits.N_m_C;
            if (f == "KN" && l == "M") return eUnits.kN_m_C;
            if (f == "KN" && l == "MM") return eUnits.kN_mm_C;
            if (f == "KN" && l == "CM") return eUnits.kN_cm_C;
            if (f == "KGF" && l == "M") return eUnits.kgf_m_C;
            if (f == "KGF" && l == "CM") return eUnits.kgf_cm_C;
            if (f == "KGF" && l == "MM") return eUnits.kgf_mm_C;
            if (f == "TONF" && l == "M") return eUnits.Ton_m_C;
            if (f == "TONF" && l == "CM") return eUnits.Ton_cm_C;
            if (f == "TONF" && l == "MM") return eUnits.Ton_mm_C;
            if (f == "LB" && l == "IN") return eUnits.lb_in_F;
            if (f == "LB" && l == "FT") return eUnits.lb_ft_F;
            if (f == "KIP" && l == "IN") return eUnits.kip_in_F;
            if (f == "KIP" && l == "FT") return eUnits.kip_ft_F;
            return eUnits.N_mm_C;
        }

        static eMatType MapMatType(string t)
        {
            // Type names are compared trimmed and lower-cased; anything unlisted, including null,
            // becomes Concrete.
            switch ((t ?? "").Trim().ToLowerInvariant())
            {
                case "steel": return eMatType.Steel;
                case "rebar": return eMatType.Rebar;
                case "tendon": return eMatType.Tendon;
                case "aluminum": return eMatType.Aluminum;
                case "coldformed": return eMatType.ColdFormed;
                default: return eMatType.Concrete;
            }
        }

        static eShellType MapShellType(string t)
        {
            // Unlisted or null modelling types give ShellThin.
            switch ((t ?? "").Trim().ToLowerInvariant())
            {
                case "membrane": return eShellType.Membrane;
                case "shellthick": return eShellType.ShellThick;
                case "layered": return eShellType.Layered;
                default: return eShellType.ShellThin;
            }
        }

        static eLoadPatternType MapLoadPatternType(string t)
        {
            // Names are compared trimmed and lower-cased; unlisted types become Other.
            switch ((t ?? "").Trim().ToLowerInvariant())
            {
                case "dead": return eLoadPatternType.Dead;
                case "super dead": return eLoadPatternType.SuperDead;
                case "live": return eLoadPatternType.Live;
                case "reducible live": return eLoadPatternType.ReduceLive;
                case "roof live": return eLoadPatternType.Rooflive;
                case "snow": return eLoadPatternType.Snow;
                case "wind": return eLoadPatternType.Wind;
                case "seismic": return eLoadPatternType.Quake;
                case "seismic (drift)": return eLoadPatternType.QuakeDrift;
                case "notional": return eLoadPatternType.Notional;
                case "construction": return eLoadPatternType.Construction;
                case "temperature": return eLoadPatternType.Temperature;
                default: return eLoadPatternType.Other;
            }
        }

        static int MapFrameLoadDir(string d)
        {
            // Returns the direction codes passed to the frame load calls: 4, 5 and 6 for global X,
            // Y and Z, and 1 to 3 for the local axes.
            switch ((d ?? "").Trim().ToUpperInvariant())
            {
                case "X": return 4; case "Y": return 5; case "Z": return 6;
                case "LOCAL 1": return 1; case "LOCAL 2": return 2; case "LOCAL 3": return 3;
                default: return 10; // Gravity
            }
        }
        static int MapAreaLoadDir(string d)
        {
            // Uses the same codes as MapFrameLoadDir, applied to area loads.
            switch ((d ?? "").Trim().ToUpperInvariant())
            {
                case "X": return 4; case "Y": return 5; case "Z": return 6;
                case "LOCAL 1": return 1; case "LOCAL 2": return 2; case "LOCAL 3": return 3;
                // For areas, unrecognized text, including GRAV, maps to gravity (10).
                default: return 10;
            }
        }

        static string SectionOf(string txt, string name)
        {
            // Returns the text from the first "$ name" header up to the line break before the next
            // line starting with "$ ", or to the end of the text. The header line itself is
            // included. A missing section gives an empty string, which callers treat as no data.
            var m = Regex.Match(txt, "(?s)\\$ " + Regex.Escape(name) + ".*?(?=\\r?\\n\\$ |\\z)");
            return m.Success ? m.Value : "";
        }

        static IEnumerable<string> SplitLines(string s)
        {
            // Splits on CRLF or LF and drops empty lines; null or empty input yields no lines.
            return string.IsNullOrEmpty(s) ? Enumerable.Empty<string>() : s.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static double DAttr(string line, string key, double def)
        {
            // Finds the first key followed by whitespace and a run of digits, dots, signs or E,
            // returning def when it is absent or unparsable. The required whitespace stops FY from
            // matching inside FYE, and the leading word boundary stops E from matching the end of
            // a word such as TYPE. The key is inserted into the pattern unescaped.
            var m = Regex.Match(line, "\\b" + key + "\\s+([0-9.\\-+Ee]+)");
            if (!m.Success) return def;
            return ParseD(m.Groups[1].Value, def);
        }

        static string SAttr(string line, string key, string def)
        {
            // Returns the first quoted value after the key. An empty quoted value gives an empty
            // string, not def, so callers that need a value check for blank themselves.
            var m = Regex.Match(line, "\\b" + key + "\\s+\"([^\"]*)\"");
            if (!m.Success) return def;
            return m.Groups[1].Value;
        }

        static double ParseD(string s, double def)
        {
            double d;
            // Parses with the invariant culture, so the decimal separator is a dot regardless of
            // machine settings; failure returns def.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, CI, out d) ? d : def;
        }

        static void CopyShared(string src, string dst)
        {
            // The source is opened while allowing other readers and writers, so a model still open
            // elsewhere can be copied. The target is created or overwritten and held exclusively
            // while it is written.
            using (var ins = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var outs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                ins.CopyTo(outs);
            }
        }

        static string ComputeCacheKey(string inputPath, string companionPath)
        {
            var fi = new FileInfo(inputPath);
            // The hashed string combines a fixed version prefix, the lower-cased full path, the
            // file length and last-write ticks, plus the companion file's length and ticks when
            // that file exists. The key is the first 12 hex digits of its SHA-1, lower-cased. Any
            // change to these inputs, even a touched write time, gives a different folder.
            string s = "v1.3|" + Path.GetFullPath(inputPath).ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            if (!string.IsNullOrWhiteSpace(companionPath) && File.Exists(companionPath))
            {
                var txt = new FileInfo(companionPath);
                s += "|" + txt.Length + "|" + txt.LastWriteTimeUtc.Ticks;
            }
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
        }

        static string SafeLatinStem(string name)
        {
            // Keeps ASCII letters, digits, underscore and hyphen, turns spaces into underscores
            // and drops everything else. Example: Tower A (2) becomes Tower_A_2, and a name with
            // no kept characters becomes model.
            if (string.IsNullOrWhiteSpace(name)) return "model";
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
                else if (c == ' ') sb.Append('_');
            }
            return sb.Length > 0 ? sb.ToString() : "model";
        }

        /// <summary>
        /// The invariant culture shared by every number parsed or formatted in this class.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
