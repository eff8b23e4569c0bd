/*
 * Runs one hidden ETABS instance through its COM API, opens a model file and reads from it the
 * frame geometry, stories, grid lines and a catalog of seismic load patterns and load cases.
 * StartHidden must succeed before any reading method runs, because it is the only place that sets
 * _etabs and _sap. Every reader then works through _sap. Load data comes from ETABS display
 * tables, which ReadTable flattens into dictionaries keyed by normalized column names, so Col can
 * match headers loosely. IsAlive probes the connection, and Dispose ends the process only if this
 * instance started it, then releases both COM objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// Wraps one application object and its model. Instances hold no lock of their own, so callers
    /// must serialize access.
    /// </summary>
    public class HiddenEtabsSession : IDisposable
    {
        /// <summary>
        /// Application object created in StartHidden. It is null before start and after Dispose,
        /// and SetVisible and IsAlive check it before use.
        /// </summary>
        private cOAPI _etabs;
        private cSapModel _sap;
        /// <summary>
        /// Set only after ApplicationStart returns. If start throws earlier, Dispose skips
        /// ApplicationExit and only releases the COM references.
        /// </summary>
        private bool _startedByUs;

        /// <summary>مسیر کامل ETABS — از مقدار تنظیم‌شده در «تنظیمات» (هوشمند)</summary>
        public static string EtabsExePath => EtabsPath.Resolve();

        /// <summary>
        /// Raw model handle. It is null until StartHidden reaches the SapModel step, and null again
        /// after Dispose.
        /// </summary>
        public cSapModel SapModel => _sap;

        /// <summary>
        /// Runs in a fixed order: create the object, start and hide it, take SapModel, initialize a
        /// blank model, then open the file. Reported progress goes 5, 30, 60, and ReadGeometry
        /// continues with 70 and 100.
        /// </summary>
        public void StartHidden(string edbFilePath, Action<int, string> progress)
        {
            Report(progress, 5, "در حال بارگذاری سازه...");

            // The exe path comes from EtabsPath.Resolve on each access. A failure to create the
            // object throws straight out of this method.
            Helper helper = new Helper();
            _etabs = helper.CreateObject(EtabsExePath);

            // پنجره‌های مزاحمی که ETABS هنگام راه‌اندازی مخفی باز می‌کند، در پس‌زمینه بسته می‌شوند (حداکثر ۶۰ ثانیه).
            using (var hider = EtabsWindowHider.Start(60000))
            {
                // Startup runs inside the hider's using block, so the window watcher is active
                // during ApplicationStart and Hide and is disposed as soon as they finish.
                _etabs.ApplicationStart();
                _startedByUs = true;
                // A failed Hide is ignored. The session keeps working with a visible window.
                try { _etabs.Hide(); } catch { }
            }

            _sap = _etabs.SapModel;
            // Fixed 1.5 second pause between taking SapModel and the first model call,
            // InitializeNewModel. That call sets kip-inch-Fahrenheit as the starting units before
            // the file replaces the model.
            System.Threading.Thread.Sleep(1500);
            _sap.InitializeNewModel(eUnits.kip_in_F);

            Report(progress, 30, "در حال بارگذاری سازه...");
            // OpenFile returns 0 on success. Any other code is turned into the message from
            // EtabsErrorText.OpenFailed, which is thrown with that code.
            int ret = _sap.File.OpenFile(edbFilePath);
            // هر کد غیرصفر یعنی شکست.
            if (ret != 0) throw new Exception(EtabsErrorText.OpenFailed(ret));

            Report(progress, 60, "سازه بارگذاری شد.");
        }

        /// <summary>
        /// نمایش یا پنهان‌کردن پنجرهٔ خودِ ETABS (برای همگام‌شدن با تب «کنترل مدل»).
        /// </summary>
        public void SetVisible(bool visible)
        {
            // No-op before StartHidden or after Dispose. Errors from Unhide or Hide are swallowed.
            if (_etabs == null) return;
            try
            {
                if (visible) _etabs.Unhide();
                else _etabs.Hide();
            }
            catch { }
        }

        /// <summary>
        /// Needs a started session with an open model. It switches to kN-m-C units, so every
        /// coordinate and ordinate read below is in meters.
        /// </summary>
        public StructureGeometry ReadGeometry(Action<int, string> progress)
        {
            Report(progress, 70, "در حال آماده‌سازی نقشه سازه...");
            var geo = new StructureGeometry();
            _sap.SetPresentUnits(eUnits.kN_m_C);

            // GetAllFrames fills these parallel arrays. Only names, stories and the two end
            // coordinates are used afterwards.
            int num = 0;
            string[] names = null, props = null, stories = null, point1 = null, point2 = null;
            double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[] angle = null;
            double[] offset1x = null, offset2x = null, offset1y = null;
            double[] offset2y = null, offset1z = null, offset2z = null;
            int[] cardinal = null;

            int ret = _sap.FrameObj.GetAllFrames(
                ref num, ref names, ref props, ref stories, ref point1, ref point2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                ref angle,
                ref offset1x, ref offset2x, ref offset1y,
                ref offset2y, ref offset1z, ref offset2z,
                ref cardinal, "Global");

            // A non-zero return or a null name array aborts the whole geometry read, unlike the
            // optional story and grid steps further down.
            if (ret != 0 || names == null) throw new Exception("خطا در خواندن اعضای مدل (GetAllFrames).");

            // Each iteration makes one COM call to look up the frame's display label and story. If
            // that call throws, the unique name is used as the label.
            for (int i = 0; i < num; i++)
            {
                string lbl = "";
                string story = "";
                try
                {
                    _sap.FrameObj.GetLabelFromName(names[i], ref lbl, ref story);
                }
                catch { lbl = names[i]; }

                // Fallbacks are layered. An empty label becomes the unique name. An empty story
                // from GetLabelFromName falls back to the story array from GetAllFrames, and then
                // to "". Example: name "17" with label "C3" and empty story gives Label "C3" and
                // the story from stories[i].
                geo.Frames.Add(new FrameGeometry
                {
                    UniqueName = names[i],
                    Label = string.IsNullOrEmpty(lbl) ? names[i] : lbl,
                    Story = string.IsNullOrEmpty(story) ? (stories != null ? stories[i] : "") : story,
                    X1 = x1[i],
                    Y1 = y1[i],
                    Z1 = z1[i],
                    X2 = x2[i],
                    Y2 = y2[i],
                    Z2 = z2[i]
                });
            }

            // طبقات
            try
            {
                int nS = 0;
                string[] sNames = null;
                double[] sHeights = null, sElev = null;
                bool[] sIsMaster = null, sSplice = null;
                string[] sSimilar = null;
                double[] sSpliceH = null;
                // Story names replace geo.Stories only when the call returns 0 with a non-null
                // array. Any exception here is swallowed.
                int sRet = _sap.Story.GetStories(ref nS, ref sNames, ref sHeights, ref sElev, ref sIsMaster, ref sSimilar, ref sSplice, ref sSpliceH);
                if (sRet == 0 && sNames != null) geo.Stories = sNames.ToList();
            }
            catch { }

            // Fallback when no stories were read: it takes the distinct non-empty frame stories in
            // the order they first appear among the frames.
            if (geo.Stories.Count == 0)
            {
                geo.Stories = geo.Frames.Select(f => f.Story)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .ToList();
            }

            // شبکه (Grid Lines)
            try { ReadGridLines(geo); } catch { }

            // Reports 100 even when the story or grid reads failed silently, because those steps
            // swallow their errors.
            Report(progress, 100, "هندسه خوانده شد: " + geo.Frames.Count + " عضو");
            return geo;
        }

        // ================================================================
        // کاتالوگ الگوهای بار و کیس‌های بار
        // ================================================================

        /// <summary>نرمال‌سازی نام: حروف کوچک و حذف هر چیز غیر از حرف و رقم (فاصله، زیرخط، ?)</summary>
        private static string NormKey(string s)
        {
            // Lowercases and keeps only letters and digits. Example: "X Dir Plus Ecc?" becomes
            // "xdirplusecc" and "XDirPlusE" becomes "xdirpluse". ReadTable applies the same
            // function to headers, so lookups from Col line up with row keys.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static bool IsYes(string v)
        {
            // Case-insensitive after trimming, and only "yes", "true", "1" and "y" count as true.
            // Null, empty and any other text give false.
            if (string.IsNullOrEmpty(v)) return false;
            var t = v.Trim().ToLowerInvariant();
            return t == "yes" || t == "true" || t == "1" || t == "y";
        }

        private static double ParseNum(string v)
        {
            double d;
            // Parses with the invariant culture. Null, empty or unparsable text gives 0.0, which
            // later makes HasEccentricity false and leaves the scale factor at 0.
            return double.TryParse((v ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        /// <summary>خواندن یک ستون از ردیف با انطباق نام (بدون حساسیت به حروف بزرگ/کوچک و فاصله).</summary>
        private static string Col(Dictionary<string, string> row, params string[] candidates)
        {
            // First pass: exact match on the normalized candidate, in the order the candidates are
            // given.
            foreach (var c in candidates)
            {
                string v;
                if (row.TryGetValue(NormKey(c), out v)) return v;
            }
            // جستجوی تقریبی (مثلاً "XDirPlusE" ~ "XDirPlusEcc")
            foreach (var c in candidates)
            {
                // Second pass: the first row key in dictionary enumeration order where either
                // string is a prefix of the other. Example: "xdirpluse" matches the key
                // "xdirplusecc". It returns null only when neither pass finds anything.
                var key = NormKey(c);
                foreach (var kv in row)
                {
                    if (kv.Key.StartsWith(key) || key.StartsWith(kv.Key)) return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// جداول زلزلهٔ خودکار در ETABS به ازای هر آیین‌نامه جدول جدا دارند؛
        /// همهٔ آن‌ها به ترتیب خوانده می‌شوند.
        /// </summary>
        private static readonly string[] AutoSeismicTableKeys = new[]
        {
            "Load Pattern Definitions - Auto Seismic - User Coefficient",
            "Load Pattern Definitions - Auto Seismic - User Loads",
            "Load Pattern Definitions - Auto Seismic - Iran 2800-05",
            "Load Pattern Definitions - Auto Seismic - Iran 2800-14",
            "Load Pattern Definitions - Auto Seismic - IBC2006",
            "Load Pattern Definitions - Auto Seismic - IBC2003",
            "Load Pattern Definitions - Auto Seismic - ASCE 7-05",
            "Load Pattern Definitions - Auto Seismic - ASCE 7-10",
            "Load Pattern Definitions - Auto Seismic - ASCE 7-16",
            "Load Pattern Definitions - Auto Seismic - UBC97"
        };

        /// <summary>
        /// همهٔ الگوهای بار، کیس‌های بار و ترکیب‌ها را برای نمایش در جداول انتخاب می‌کند
        /// تا GetTableForDisplayArray ردیف‌های همهٔ آن‌ها را برگرداند.
        /// </summary>
        private void SelectAllForTableDisplay(LoadCaseCatalog cat)
        {
            // Each of the three selections has its own try block, so a failure in one does not
            // skip the others. Results for patterns and cases are written to Diagnostics when cat
            // is non-null.
            try
            {
                int n = 0; string[] names = null;
                if (_sap.LoadPatterns.GetNameList(ref n, ref names) == 0 && names != null && names.Length > 0)
                {
                    // Selection is sent only when at least one name exists. The return code
                    // decides whether a success or failure line is logged.
                    int r = _sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref names);
                    if (cat != null) cat.Diagnostics.Add(r == 0
                        ? "✔ همه " + names.Length + " الگوی بار برای نمایش در جداول انتخاب شد"
                        : "⚠ انتخاب همه الگوهای بار ناموفق (کد " + r + ")");
                }
            }
            catch (Exception ex) { if (cat != null) cat.Diagnostics.Add("⚠ خطا در انتخاب الگوهای بار: " + ex.Message); }

            try
            {
                int n = 0; string[] names = null;
                // Same pattern as above for load cases, with the default enum value passed as the
                // type argument.
                if (_sap.LoadCases.GetNameList(ref n, ref names, default(eLoadCaseType)) == 0 && names != null && names.Length > 0)
                {
                    int r = _sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
                    if (cat != null) cat.Diagnostics.Add(r == 0
                        ? "✔ همه " + names.Length + " کیس بار برای نمایش در جداول انتخاب شد"
                        : "⚠ انتخاب همه کیس‌های بار ناموفق (کد " + r + ")");
                }
            }
            catch (Exception ex) { if (cat != null) cat.Diagnostics.Add("⚠ خطا در انتخاب کیس‌های بار: " + ex.Message); }

            // ترکیب‌ها
            try
            {
                int n = 0; string[] names = null;
                // Combinations are selected without any diagnostics. Both the return code and any
                // exception are ignored.
                if (_sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null && names.Length > 0)
                    _sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref names);
            }
            catch { }
        }

        /// <summary>
        /// کاتالوگ الگوهای بار زلزله (استاتیکی و طیفی) و کیس‌های بار مدل.
        /// هر الگو از جدول اختصاصی آیین‌نامهٔ خودش خوانده می‌شود.
        /// </summary>
        public LoadCaseCatalog ReadLoadCases()
        {
            // Order matters here. Display selection comes first so the tables below return rows,
            // and PatternTypes is filled before the auto-seismic pass because drift detection
            // looks names up in it.
            var cat = new LoadCaseCatalog();

            SelectAllForTableDisplay(cat);

            // ── همهٔ الگوهای بار + نوع هر یک
            foreach (var r in ReadTable("Load Pattern Definitions", cat))
            {
                var n = Col(r, "Name");
                var ty = Col(r, "Type");
                // The key is the trimmed pattern name. If a name appears in two rows, the later
                // row's type overwrites the earlier one.
                if (!string.IsNullOrEmpty(n)) cat.PatternTypes[n.Trim()] = (ty ?? "").Trim();
            }

            // ── زلزله استاتیکی/دریفت خودکار — از جدول هر آیین‌نامه
            foreach (var tableKey in AutoSeismicTableKeys)
            {
                // Tables are read in AutoSeismicTableKeys order. A missing or empty table only
                // adds a diagnostic line and is skipped.
                var rows = ReadTable(tableKey, cat);
                if (rows.Count == 0) continue; // آیین‌نامهٔ تعریف‌نشده یا جدول خالی

                foreach (var r in rows)
                {
                    var name = Col(r, "Name");
                    if (string.IsNullOrEmpty(name)) continue;
                    name = name.Trim();
                    // Duplicates are compared case-insensitively. When a pattern appears in
                    // several tables, the first table in key order supplies its data.
                    if (cat.StaticSeismic.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) continue; // یک الگو ممکن است در چند جدول تکرار شود

                    // Each flag accepts the compact header or the spaced one. Both normalize to
                    // the same key, for example "xdir".
                    bool xd   = IsYes(Col(r, "XDir", "X Dir?"));
                    bool xpos = IsYes(Col(r, "XDirPlusE", "X Dir Plus Ecc?"));
                    bool xneg = IsYes(Col(r, "XDirMinusE", "X Dir Minus Ecc?"));
                    bool yd   = IsYes(Col(r, "YDir", "Y Dir?"));
                    bool ypos = IsYes(Col(r, "YDirPlusE", "Y Dir Plus Ecc?"));
                    bool yneg = IsYes(Col(r, "YDirMinusE", "Y Dir Minus Ecc?"));
                    double ecc = ParseNum(Col(r, "EccRatio", "Ecc Ratio"));

                    var info = new SeismicLoadInfo
                    {
                        Name = name, IsSpectrum = false, Direction = '?', Sign = 0,
                        Eccentricity = ecc, HasEccentricity = ecc > 0
                    };
                    // The first flag that is true wins, in the order X, X+, X−, Y, Y+, Y−. Sign 0
                    // marks a plain direction. If no flag is set, Direction stays '?' and Sign
                    // stays 0.
                    if (xd)        { info.Direction = 'X'; info.Sign = 0; }
                    else if (xpos) { info.Direction = 'X'; info.Sign = +1; }
                    else if (xneg) { info.Direction = 'X'; info.Sign = -1; }
                    else if (yd)   { info.Direction = 'Y'; info.Sign = 0; }
                    else if (ypos) { info.Direction = 'Y'; info.Sign = +1; }
                    else if (yneg) { info.Direction = 'Y'; info.Sign = -1; }

                    // تشخیص دریفت — Type فقط در «Load Pattern Definitions» عمومی می‌آید، نه در جدول اختصاصی آیین‌نامه
                    string ptyp;
                    // Drift is detected by "drift" appearing anywhere in the pattern's type,
                    // case-insensitively. A pattern absent from PatternTypes leaves IsDriftType
                    // unset and logs Type as "—".
                    if (cat.PatternTypes.TryGetValue(name, out ptyp))
                        info.IsDriftType = (ptyp ?? "").IndexOf("drift", System.StringComparison.OrdinalIgnoreCase) >= 0;

                    // The shared table prefix is stripped, so the log shows only the code-specific
                    // suffix, followed by the six flags, the ratio and the type.
                    info.RawApiLog = "جدول=" + tableKey.Replace("Load Pattern Definitions - Auto Seismic - ", "")
                        + " | XDir=" + (xd ? "Yes" : "No") + ", X+Ecc=" + (xpos ? "Yes" : "No") + ", X-Ecc=" + (xneg ? "Yes" : "No")
                        + ", YDir=" + (yd ? "Yes" : "No") + ", Y+Ecc=" + (ypos ? "Yes" : "No") + ", Y-Ecc=" + (yneg ? "Yes" : "No")
                        + ", EccRatio=" + ecc.ToString("0.######") + " | Type=" + (ptyp ?? "—");

                    cat.StaticSeismic.Add(info);
                }
            }

            // ── زلزله طیفی — از تعریف کیس‌های Response Spectrum
            foreach (var r in ReadTable("Load Case Definitions - Response Spectrum", cat))
            {
                // Same skip rules as the static pass: blank names are dropped, and a
                // case-insensitive duplicate keeps the first row.
                var name = Col(r, "Name");
                if (string.IsNullOrEmpty(name)) continue;
                name = name.Trim();
                if (cat.SpectrumCases.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) continue;

                var loadName = (Col(r, "LoadName", "Load Name") ?? "").Trim();
                double angle = ParseNum(Col(r, "Angle"));
                double ecc = ParseNum(Col(r, "EccenRatio", "Eccentricity Ratio"));
                double sf = ParseNum(Col(r, "TransAccSF", "Trans Accel SF"));

                var info = new SeismicLoadInfo
                {
                    Name = name, IsSpectrum = true, Direction = '?', Sign = 0,
                    Eccentricity = ecc, HasEccentricity = ecc > 0, ScaleFactor = sf
                };
                // DOF U1 maps to X and U2 to Y. Any other or missing DOF leaves Direction '?',
                // which also blocks the angle swap below.
                if (loadName.Equals("U1", StringComparison.OrdinalIgnoreCase)) info.Direction = 'X';
                else if (loadName.Equals("U2", StringComparison.OrdinalIgnoreCase)) info.Direction = 'Y';

                // زاویهٔ نزدیک به ۹۰ درجه، جهت را جابه‌جا می‌کند
                bool swapped = false;
                // C# % keeps the sign of the dividend, so Abs folds the angle into the range 0 to
                // 180. Example: 270 gives 90, −90 gives 90, and both swap. 45 and 135 sit on the
                // open bounds and do not swap.
                double folded = Math.Abs(angle % 180.0);
                if (info.Direction != '?' && folded > 45.0 && folded < 135.0)
                {
                    info.Direction = info.Direction == 'X' ? 'Y' : 'X';
                    swapped = true;
                }

                // Records the DOF, the angle, whether a swap happened, and the parsed ratio and
                // scale factor, so the derived direction can be checked against the source values.
                info.RawApiLog = "LoadName(DOF)=" + (loadName.Length > 0 ? loadName : "—")
                    + ", Angle=" + angle.ToString("0.##") + "°"
                    + (swapped ? " (جهت به‌خاطر زاویه جابه‌جا شد)" : "")
                    + ", EccRatio=" + ecc.ToString("0.######") + ", ScaleFactor=" + sf.ToString("0.##");

                cat.SpectrumCases.Add(info);
            }

            // ── همهٔ کیس‌های بار
            try
            {
                int n = 0; string[] names = null;
                // Appends every case name unfiltered. A failed call or an exception leaves
                // AllCases as it was.
                if (_sap.LoadCases.GetNameList(ref n, ref names, default(eLoadCaseType)) == 0 && names != null)
                    cat.AllCases.AddRange(names);
            }
            catch { }

            // ── زلزله‌هایی که در Load Pattern Definitions تعریف شده‌اند ولی در هیچ جدول
            // زلزلهٔ آیین‌نامه‌ای نیامده‌اند.
            var seismicPatternNames = cat.PatternTypes
                .Where(kv => (kv.Value ?? "").IndexOf("seismic", System.StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(kv => kv.Key).ToList();
            // Cross-check by name only. Patterns whose type contains "seismic" but have no
            // StaticSeismic entry are listed in Diagnostics, and nothing is added to the catalog
            // for them.
            var undiscovered = seismicPatternNames
                .Where(p => !cat.StaticSeismic.Any(s => string.Equals(s.Name, p, StringComparison.OrdinalIgnoreCase))).ToList();
            cat.Diagnostics.Add("بررسی متقاطع: " + seismicPatternNames.Count + " الگوی زلزله در Load Pattern Definitions — " + cat.StaticSeismic.Count + " ردیف در جدول Auto Seismic");
            if (undiscovered.Count > 0)
                cat.Diagnostics.Add("⚠ این الگوهای زلزله در جدول Auto Seismic یافت نشدند: " + string.Join(", ", undiscovered) + "  → احتمالاً آیین‌نامه‌شان جدول دیگری دارد یا در انتخاب نمایش نیستند.");

            return cat;
        }

        /// <summary>
        /// خواندن یک جدول با همهٔ ستون‌ها.
        /// برگشت: هر ردیف به صورت دیکشنری ستون→مقدار با کلید نام ستون نرمال‌شده.
        /// خطاها پرتاب نمی‌شوند و در صورت بروز، در Diagnostics ثبت می‌شوند.
        /// </summary>
        private List<Dictionary<string, string>> ReadTable(string tableKey, LoadCaseCatalog cat)
        {
            // Always returns a list, never null. On any failure the list is empty and the reason
            // goes to Diagnostics when cat is non-null.
            var rows = new List<Dictionary<string, string>>();
            try
            {
                var fields = new string[] { };
                string[] tableFields = null;
                string[] tableData = null;
                int fieldCount = 0, recordsRead = 0;
                // An empty field list and an empty group name are passed. The data comes back as
                // one flat array, read here row by row with colCount values per row.
                int ret = _sap.DatabaseTables.GetTableForDisplayArray(tableKey, ref fields, "", ref fieldCount, ref tableFields, ref recordsRead, ref tableData);
                if (ret != 0 || tableFields == null || tableData == null || recordsRead <= 0)
                {
                    if (cat != null) cat.Diagnostics.Add("جدول یافت نشد یا خالی: " + tableKey);
                    return rows;
                }

                int colCount = tableFields.Length;
                // Despite its name, this is the record count implied by the data length. Example:
                // 24 values over 6 columns gives 4.
                int fieldsPerRecord = colCount > 0 ? tableData.Length / colCount : 0; // واقعاً چند رکورد آمده (امن در برابر recordsRead نادرست)
                // Takes the larger of the reported and derived counts. With recordsRead 3 and 24
                // values over 6 columns, 4 rows are built.
                int total = Math.Max(recordsRead, fieldsPerRecord);

                for (int r = 0; r < total; r++)
                {
                    var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    bool any = false;
                    for (int c = 0; c < colCount; c++)
                    {
                        int idx = r * colCount + c;
                        // Bounds check for rows past the end of the data. A partial last row keeps
                        // only the columns it has, and a row with none is dropped.
                        if (idx < tableData.Length)
                        {
                            d[NormKey(tableFields[c])] = tableData[idx] ?? "";
                            any = true;
                        }
                    }
                    if (any) rows.Add(d);
                }
                // The log shows the row count, the reported count in brackets when it differs from
                // the derived one, and the raw headers.
                if (cat != null)
                    cat.Diagnostics.Add("جدول خوانده شد: " + tableKey + "  (" + rows.Count + " سطر"
                        + (fieldsPerRecord != recordsRead ? " [اعلام‌شده: " + recordsRead + "]" : "") + "، " + colCount + " ستون: " + string.Join(" | ", tableFields) + ")");
            }
            catch (Exception ex)
            {
                if (cat != null) cat.Diagnostics.Add("خطا در خواندن جدول " + tableKey + ": " + ex.Message);
            }
            return rows;
        }

        /// <summary>
        /// Needs a started session. It returns quietly whenever the table or its required columns
        /// are missing.
        /// </summary>
        private void ReadGridLines(StructureGeometry geo)
        {
            string[] fields = new string[] { };
            string[] tableFields = null;
            string[] tableData = null;
            int fieldCount = 0;
            int recordsRead = 0;
            int ret = _sap.DatabaseTables.GetTableForDisplayArray("Grid Definitions - Grid Lines", ref fields, "", ref fieldCount, ref tableFields, ref recordsRead, ref tableData);
            if (ret != 0 || tableFields == null || tableData == null || recordsRead == 0) return;

            int colCount = tableFields.Length;
            int idxType = -1, idxId = -1, idxOrd = -1;
            for (int c = 0; c < colCount; c++)
            {
                // Headers are only lowercased, not normalized, and checked in else-if order. A
                // header that matches the type test is never considered for the id or ordinate.
                var name = (tableFields[c] ?? "").ToLowerInvariant();
                if (name.Contains("linetype") || name == "type") idxType = c;
                else if (name.Contains("gridid") || name == "id" || name.Contains("gridline")) idxId = c;
                else if (name.Contains("ordinate") || name.Contains("ord")) idxOrd = c;
            }
            // All three columns are required. If any one is missing, no grid lines are added.
            if (idxType < 0 || idxId < 0 || idxOrd < 0) return;

            for (int r = 0; r < recordsRead; r++)
            {
                var typeStr = (tableData[r * colCount + idxType] ?? "").Trim().ToUpperInvariant();
                var idStr = (tableData[r * colCount + idxId] ?? "").Trim();
                var ordStr = (tableData[r * colCount + idxOrd] ?? "").Trim();

                char axis;
                // The axis comes from the first letter of the upper-cased line type. Any other
                // type is skipped.
                if (typeStr.StartsWith("X")) axis = 'X';
                else if (typeStr.StartsWith("Y")) axis = 'Y';
                else continue;

                double ord;
                // Rows with an empty id or an ordinate that does not parse as an invariant-culture
                // float are skipped.
                if (string.IsNullOrEmpty(idStr) || !double.TryParse(ordStr, NumberStyles.Float, CultureInfo.InvariantCulture, out ord)) continue;

                // Duplicates are judged by axis plus label, and the first ordinate seen is kept.
                if (!geo.GridLines.Any(g => g.Axis == axis && g.Label == idStr))
                    geo.GridLines.Add(new GridLineInfo { Label = idStr, Axis = axis, Ordinate = ord });
            }
            // Sorts X before Y by character order, then each axis by ascending ordinate.
            geo.GridLines = geo.GridLines.OrderBy(g => g.Axis).ThenBy(g => g.Ordinate).ToList();
        }

        /// <summary>
        /// بررسی می‌کند نمونهٔ نگه‌داشته‌شده از ETABS هنوز واقعاً در دسترس است یا نه.
        /// </summary>
        public bool IsAlive()
        {
            // Probes the connection with a model call. Any exception, or a missing object, gives
            // false rather than an error.
            try
            {
                if (_sap == null || _etabs == null) return false;
                _sap.GetModelFilename(true);
                return true;
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                return false; // ETABS بسته شده
            }
            catch (COMException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Exit is attempted only for an instance this object launched. Any exception from
                // it is swallowed so the finally block still runs.
                if (_etabs != null && _startedByUs) _etabs.ApplicationExit(false);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // ETABS پیش‌ازاین بسته شده؛ آزادسازی ادامه می‌یابد تا نمونهٔ معلق نماند
            }
            catch (COMException)
            {
            }
            catch
            {
            }
            finally
            {
                // Both COM references are released and nulled whatever the exit outcome. A second
                // Dispose finds them null and only repeats the GC steps.
                if (_sap != null)
                {
                    try { Marshal.ReleaseComObject(_sap); } catch { }
                    _sap = null;
                }
                if (_etabs != null)
                {
                    try { Marshal.ReleaseComObject(_etabs); } catch { }
                    _etabs = null;
                }
                // Forces a collection and waits for finalizers, so the released COM wrappers are
                // finalized before Dispose returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Null-safe progress callback. The percentage and message are passed through unchanged.
        /// </summary>
        private static void Report(Action<int, string> progress, int pct, string msg)
        {
            if (progress != null) progress(pct, msg);
        }
    }
}
