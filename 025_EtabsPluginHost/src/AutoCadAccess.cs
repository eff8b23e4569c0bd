using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Etabs.Sdk;

namespace Etabs.PluginHost
{
    /// <summary>
    /// دسترسی تنبل و بازیافت‌پذیر به اتوکد.
    /// اتوکد تا زمانی که پلاگینی به آن دست نزده باز نمی‌شود.
    /// خطاهای «مشغولم»ی اتوکد را می‌شناسیم و صبر می‌کنیم تا اتوکد Busy نباشد.
    /// </summary>
    internal class AutoCadAccess : ICad, IDisposable
    {
        /// <summary>
        /// Every new drawing is saved under this one fixed name inside the work folder, and
        /// _drawingCopyPath is repointed to it after creation.
        /// </summary>
        private const string NewDrawingName = "naqshe.dwg";

        /// <summary>
        /// The version-free id comes first. Both the attach pass and the start pass take the first
        /// id that works, so this order decides which installed version is used.
        /// </summary>
        private static readonly string[] ProgIdCandidates = new[]
        {
            "AutoCAD.Application", "AutoCAD.Application.25", "AutoCAD.Application.24", "AutoCAD.Application.23",
        };

        private string _drawingCopyPath;
        private readonly string _workFolder;
        private readonly Action<string> _log;

        private object _app;
        private object _doc;
        private object _modelSpace;
        private bool _opened;

        // آیا همین اجرا اتوکد را باز کرده که پشت سرش بسته می‌شود یا نه.
        private bool _startedByUs;
        /// <summary>
        /// Stays 0 when no new acad process could be identified, and then the forced kill on
        /// dispose is skipped.
        /// </summary>
        private int _startedPid;

        // آیا پنجره‌ای که خودمان بازش کردیم الان پنهان است.
        private bool _currentlyHidden;

        private CadLock _lock;

        private string _currentLayer;
        private HashSet<string> _blockNames;

        /// <summary>
        /// اگر در همین اجرا پنهانش کردیم ولی ۲۵ ثانیه مشغول ماند، نمایشش می‌دهیم تا ببینیم چه خبر است.
        /// </summary>
        private static Action _unhideIfHidden;

        public AutoCadAccess(string drawingCopyPath, string workFolder, Action<string> log)
        {
            _drawingCopyPath = drawingCopyPath;
            _workFolder = workFolder;
            _log = log ?? (_ => { });
            // _busyLog is static too, so busy messages from Retry go to the log of the most
            // recently constructed instance.
            _busyLog = _log;   // پیام «مشغولم» را هم به همین گزارش می‌رسانیم
            // Visible defaults to true. To hide AutoCAD, it must be set to false before the first
            // access that opens AutoCAD.
            Visible = true;
        }

        public string DrawingPath { get { return _drawingCopyPath; } }

        public bool Visible { get; set; }
        public bool KeepOpen { get; set; }
        public string ProgId { get; set; }
        public string Owner { get; set; }
        public string TemplatePath { get; set; }

        /// <summary>
        /// Reading any of these three properties opens AutoCAD and the drawing on first use.
        /// </summary>
        public object Application { get { EnsureOpen(); return _app; } }
        public object Document { get { EnsureOpen(); return _doc; } }
        public object ModelSpace { get { EnsureOpen(); return _modelSpace; } }

        ////////////////////////////////////////////////////////////
        private void EnsureOpen()
        {
            // _opened is set only at the very end, so a failure partway through makes the next
            // call repeat the whole sequence. The lock from an earlier try is kept and not taken
            // twice.
            if (_opened) return;

            // وضعیت را پیش از هر کاری ثابت می‌کنیم: نقشهٔ نو یا نقشهٔ موجود.
            bool isNew = string.IsNullOrWhiteSpace(_drawingCopyPath) || !File.Exists(_drawingCopyPath);

            // قفل فقط همین‌جا گرفته می‌شود و نه در سازنده.
            if (_lock == null) _lock = CadLock.Acquire(Owner, _log);

            // اتصال به اتوکد موجود یا ساخت تازه.
            _app = AttachOrStart();
            // Orphan cleanup runs only on an AutoCAD instance that this run did not start.
            if (!_startedByUs) CadOrphans.CloseOrphans(_app, _log);

            // Only an instance this run started is ever hidden. An AutoCAD the user already had
            // open keeps its window.
            if (!Visible && _startedByUs)
            {
                // پنهان‌کاری پیش از باز کردن نقشه انجام می‌شود.
                Retry(() => Put(_app, "Visible", false));
                _currentlyHidden = true;

                // Retry calls this at its 50th busy attempt (50 × 0.5 s = 25 s). It does nothing
                // once the window is shown again or AutoCAD has been released.
                _unhideIfHidden = () =>
                {
                    if (!_currentlyHidden || _app == null) return;
                    try
                    {
                        Put(_app, "Visible", true);
                        _currentlyHidden = false;
                        _log("اتوکد پنهان ۲۵ ثانیه مشغول ماند — پنجره ظاهر شد تا اگر دیالوگی منتظر پاسخ است ببینید.");
                    }
                    catch { }
                };
            }
            else
            {
                _currentlyHidden = false;
                _unhideIfHidden = null;
                // With Visible true, even an attached instance is made visible.
                if (Visible) Retry(() => Put(_app, "Visible", true));
            }

            var documents = Retry(() => Read(_app, "Documents"));

            // An existing file is recorded before Open is called, so it is already known to
            // CadOrphans if the open throws.
            if (!isNew) CadOrphans.Remember(_drawingCopyPath);

            if (isNew) _doc = CreateDrawing(documents);
            else _doc = OpenDrawing(documents);
            if (_doc == null) throw new InvalidOperationException("باز کردن نقشه ناموفق بود: " + _drawingCopyPath);

            _modelSpace = Retry(() => Read(_doc, "ModelSpace"));
            _opened = true;
            _log("نقشه باز شد.");
        }

        private object OpenDrawing(object documents)
        {
            _log("در حال باز کردن نقشه...");
            return Retry(() => Invoke(documents, "Open", _drawingCopyPath, false));
        }

        private object CreateDrawing(object documents)
        {
            // A null or blank TemplatePath means no template is used.
            var template = (TemplatePath ?? "").Trim();
            if (template.Length > 0 && !File.Exists(template))
            {
                _log("قالب پیدا نشد، نقشه بدون قالب ساخته می‌شود: " + template);
                template = "";   // قالب پیدا نشد: بی‌قالب ادامه
            }

            _log(template.Length > 0 ? "در حال ساخت نقشهٔ نو از قالب..." : "در حال ساخت نقشهٔ نو...");
            var doc = Retry(() =>
                template.Length > 0 ? Invoke(documents, "Add", template) : Invoke(documents, "Add"));
            if (doc == null) return null;

            Directory.CreateDirectory(_workFolder);
            // From here on, DrawingPath reports the new file in the work folder rather than the
            // path given to the constructor.
            _drawingCopyPath = Path.Combine(_workFolder, NewDrawingName);
            // The path is recorded before SaveAs, so it is known even if the save throws.
            CadOrphans.Remember(_drawingCopyPath);
            // Saving right away gives the new document a file path, so a later Save writes to the
            // work folder.
            Retry(() => Invoke(doc, "SaveAs", _drawingCopyPath));
            return doc;
        }

        /// <summary>
        /// به اتوکدِ باز وصل می‌شود و اگر نبود، یکی تازه باز می‌کند.
        /// </summary>
        private object AttachOrStart()
        {
            var requested = (ProgId ?? "").Trim();
            // A ProgId set by the caller restricts both the attach pass and the start pass to that
            // single id.
            var candidates = requested.Length > 0 ? new[] { requested } : ProgIdCandidates;

            foreach (var candidate in candidates)
            {
                try
                {
                    // This throws when no running instance is registered under the id; the catch
                    // moves on to the next candidate.
                    var live = Marshal.GetActiveObject(candidate);
                    if (live != null)
                    {
                        _log("به اتوکدِ باز وصل شدیم.");
                        _startedByUs = false;   // این اتوکد مال ما نیست و نباید بعد ببندیمش
                        return live;
                    }
                }
                catch { }   // همین نسخه باز نیست، ادامه
            }

            // Tells "registered but would not start" apart from "not registered at all", so each
            // case gets its own error message.
            var anyInstalled = false;
            foreach (var candidate in candidates)
            {
                var type = TypeOfProgId(candidate);
                if (type == null) continue;
                anyInstalled = true;

                try
                {
                    // شمارش پردازه‌های acad پیش از باز کردن
                    var before = SnapshotAcadPids();

                    // Starting can itself be rejected as busy, so it goes through Retry as well.
                    var app = Retry(() => Activator.CreateInstance(type));
                    if (app == null) continue;

                    _log("در حال باز کردن اتوکد... (اولین بار ممکن است طول بکشد)");
                    _startedByUs = true;
                    _startedPid = FindNewAcadPid(before);
                    return app;
                }
                catch (Exception ex)
                {
                    _log("باز کردن " + candidate + " نشد: " + Unwrap(ex).Message);
                }
            }

            if (anyInstalled)
                throw new InvalidOperationException(
                    "اتوکد نصب است ولی جواب نداد. اگر باز است، ببینید دیالوگی منتظر پاسخ نمانده باشد؛ بعد دوباره اجرا کنید.");

            throw new InvalidOperationException(
                "اتوکد روی این سیستم پیدا نشد. شناسه‌های بررسی‌شده: " + string.Join(" ، ", candidates) +
                ". اگر اتوکد نصب است، یک بار آن را دستی اجرا کنید تا COM ثبت شود.");
        }

        /// <summary>
        /// Mono has no COM activation: there the id names a .NET type, by default the one of the same
        /// name in the AutoCAD stand-in (stubs/AutoCAD) beside the host.
        /// </summary>
        private static Type TypeOfProgId(string progId)
        {
            try { return Type.GetTypeFromProgID(progId); }
            catch (NotImplementedException) { return Type.GetType(progId.Contains(",") ? progId : progId + ", AutoCAD"); }
        }

        ////////////////////////////////////////////////////////////
        /// لایه، بلاک و انواع شکل
        ////////////////////////////////////////////////////////////

        public void Layer(string name) => SetLayer(name, -1);
        public void Layer(string name, int colorIndex) => SetLayer(name, colorIndex);

        /// <summary>
        /// A colorIndex below 0 leaves the layer's color as it is.
        /// </summary>
        private void SetLayer(string name, int colorIndex)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("نام لایه خالی است.");
            EnsureOpen();
            // Add, the color change and activation are retried together as one unit.
            Retry(() =>
            {
                var layer = Invoke(Read(_doc, "Layers"), "Add", name);
                if (colorIndex >= 0) Put(layer, "color", colorIndex);
                Put(_doc, "ActiveLayer", layer);
            });
            // Stored only after the layer was successfully made active.
            _currentLayer = name;
        }

        public IList<string> GetLayers()
        {
            EnsureOpen();
            return NamesOf(Retry(() => Read(_doc, "Layers")));
        }

        public IList<string> GetBlocks()
        {
            EnsureOpen();
            var all = NamesOf(Retry(() => Read(_doc, "Blocks")));
            var usable = new List<string>();
            // بلاک‌های دست‌ساز اتوکد با ستاره شروع می‌شوند و به کار کسی نمی‌آیند
            foreach (var name in all)
                if (!name.StartsWith("*", StringComparison.Ordinal)) usable.Add(name);
            return usable;
        }

        private IList<string> NamesOf(object collection)
        {
            var names = new List<string>();
            if (collection == null) return names;

            // Count is read once. A failing item is skipped, and a blank name is left out.
            var count = Convert.ToInt32(Retry(() => Read(collection, "Count")));
            for (var i = 0; i < count; i++)
            {
                var index = i;
                try
                {
                    var item = Retry(() => Invoke(collection, "Item", index));
                    var name = Convert.ToString(Retry(() => Read(item, "Name")));
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
                catch { }   // یک آیتم شکسته کل فهرست را از پا نمی‌اندازد
            }
            return names;
        }

        public object Line(double x1, double y1, double x2, double y2) =>
            Line3d(x1, y1, 0, x2, y2, 0);

        public object Line3d(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            EnsureOpen();
            // AutoCAD takes points as three-element double arrays. Line is the same call with z =
            // 0.
            return Retry(() => Invoke(_modelSpace, "AddLine",
                new double[] { x1, y1, z1 }, new double[] { x2, y2, z2 }));
        }

        public object Circle(double centerX, double centerY, double radius)
        {
            if (radius <= 0) throw new ArgumentException("شعاع باید بزرگ‌تر از صفر باشد.");
            EnsureOpen();
            return Retry(() => Invoke(_modelSpace, "AddCircle",
                new double[] { centerX, centerY, 0 }, radius));
        }

        // زاویه‌ها به درجه، پادساعتگرد.
        public object Arc(double centerX, double centerY, double radius, double startDegrees, double endDegrees)
        {
            if (radius <= 0) throw new ArgumentException("شعاع باید بزرگ‌تر از صفر باشد.");
            EnsureOpen();

            // Degrees are converted to radians: 90 becomes π/2 ≈ 1.5708, and 180 becomes π.
            var start = startDegrees * Math.PI / 180.0;
            var end = endDegrees * Math.PI / 180.0;
            return Retry(() => Invoke(_modelSpace, "AddArc",
                new double[] { centerX, centerY, 0 }, radius, start, end));
        }

        // پلی‌لاین سبک، مختصات دوبعدی: [x1, y1, x2, y2, ...]
        public object Polyline(double[] xy, bool closed)
        {
            // The array is flat x, y pairs, so at least 4 values (two points) are needed and the
            // length must be even.
            if (xy == null || xy.Length < 4) throw new ArgumentException("چندخطی دست‌کم به دو نقطه نیاز دارد.");
            if (xy.Length % 2 != 0) throw new ArgumentException("آرایهٔ نقطه‌ها باید زوج باشد: x1, y1, x2, y2, ... — " + xy.Length + " عدد داده شد.");
            EnsureOpen();
            return Retry(() =>
            {
                var pl = Invoke(_modelSpace, "AddLightWeightPolyline", xy);
                // Closing is done inside the same retry as creation.
                if (closed) Put(pl, "Closed", true);
                return pl;
            });
        }

        /// <summary>
        /// Built from opposite corners: (0,0) and (4,3) give (0,0), (4,0), (4,3), (0,3), closed.
        /// </summary>
        public object Rectangle(double x1, double y1, double x2, double y2) =>
            Polyline(new[] { x1, y1, x2, y1, x2, y2, x1, y2 }, true);

        public object Text(string text, double x, double y, double height)
        {
            if (height <= 0) throw new ArgumentException("ارتفاع متن باید بزرگ‌تر از صفر باشد.");
            EnsureOpen();
            // A null text is drawn as an empty string.
            return Retry(() => Invoke(_modelSpace, "AddText", text ?? "", new double[] { x, y, 0 }, height));
        }

        public object Point(double x, double y)
        {
            EnsureOpen();
            return Retry(() => Invoke(_modelSpace, "AddPoint", new double[] { x, y, 0 }));
        }

        public bool HasBlock(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The block name list is built on the first query and kept until DisposeCad. Lookups
            // ignore case and surrounding spaces.
            if (_blockNames == null)
            {
                _blockNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var block in GetBlocks()) _blockNames.Add(block);
            }
            return _blockNames.Contains(name.Trim());
        }

        // چرخش به درجه و پادساعتگرد؛ همان قراردادی که Arc به‌کار می‌گیرد.
        public object InsertBlock(string name, double x, double y, double scale, double rotationDegrees)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("نام بلاک خالی است.");
            if (scale <= 0) throw new ArgumentException("مقیاس بلاک باید بزرگ‌تر از صفر باشد.");
            EnsureOpen();

            // اگر بلاک در نقشه تعریف نشده باشد، پیام روشن می‌دهیم
            // تا پلاگین با ctx.Cad.HasBlock بررسی کند.
            if (!HasBlock(name))
                throw new InvalidOperationException("بلاک «" + name.Trim() + "» در این نقشه تعریف نشده است. قالبی که بلاک‌ها در آن هستند را با تنظیم cadTemplate بده، یا پیش از نشاندن با ctx.Cad.HasBlock بررسی کن و اگر نبود هندسه را خودت بکش.");

            // The same degree-to-radian rule as Arc. One scale value is used for x, y and z.
            var radians = rotationDegrees * Math.PI / 180.0;
            return Retry(() => Invoke(_modelSpace, "InsertBlock",
                new double[] { x, y, 0 }, name.Trim(), scale, scale, scale, radians));
        }

        // برای هر کاری که میانبری ندارد
        public object Call(object target, string method, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(method)) throw new ArgumentException("نام متد خالی است.");
            EnsureOpen();
            // A null target means the current document.
            var on = target ?? _doc;

            // SaveAs روی خود نقشه، مانند SaveAs میانبر، مسیر قدیمی را رها می‌کند.
            if (on == _doc && string.Equals(method, "SaveAs", StringComparison.OrdinalIgnoreCase)
                && args != null && args.Length > 0 && args[0] is string renamePath)
            {
                object renamed = null;
                Renamed(renamePath, () => renamed = Retry(() => Invoke(on, method, args)));
                return renamed;
            }
            // Null args are sent as an empty argument list.
            return Retry(() => Invoke(on, method, args ?? new object[0]));
        }

        /// <summary>
        /// مسیر تازه را ثبت می‌کند و پس از ذخیره، اگر نام عوض شده باشد، مسیر قدیمی را فراموش می‌کند.
        /// </summary>
        private void Renamed(string path, Action save)
        {
            string before = null;
            // If FullName cannot be read, before stays null and no old path is forgotten.
            try { before = Convert.ToString(Read(_doc, "FullName")); } catch { }

            CadOrphans.Remember(path);
            save();
            // Paths are compared after GetFullPath and without regard to case, so "a.dwg" and
            // ".\A.DWG" count as the same file.
            if (!string.IsNullOrWhiteSpace(before) &&
                !string.Equals(Path.GetFullPath(before), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                CadOrphans.Forget(before);
        }

        public object Get(object target, string property)
        {
            if (string.IsNullOrWhiteSpace(property)) throw new ArgumentException("نام ویژگی خالی است.");
            EnsureOpen();
            var on = target ?? _doc;
            return Retry(() => Read(on, property));
        }

        /// <summary>
        /// سبک نوشتاری را می‌گیرد یا می‌سازد، فونتش را می‌گذارد و فعالش می‌کند.
        /// </summary>
        public void TextStyle(string name, string fontFile)
        {
            // A blank style name is ignored without error.
            if (string.IsNullOrWhiteSpace(name)) return;
            EnsureOpen();
            try
            {
                Retry(() =>
                {
                    var styles = Read(_doc, "TextStyles");
                    object style = null;
                    // Item throws when the style does not exist, and that case falls through to
                    // Add.
                    try { style = Invoke(styles, "Item", name); } catch { }
                    if (style == null) style = Invoke(styles, "Add", name);
                    if (style == null) return null;

                    if (!string.IsNullOrWhiteSpace(fontFile)) Put(style, "fontFile", fontFile);

                    Put(_doc, "ActiveTextStyle", style);
                    return null;
                });
            }
            catch
            {
                // نبودن سبک کار را نمی‌گیرد: متن با سبک پیش‌گزیده ساخته می‌شود
            }
        }

        public void Set(object target, string property, object value)
        {
            if (string.IsNullOrWhiteSpace(property)) throw new ArgumentException("نام ویژگی خالی است.");
            EnsureOpen();
            var on = target ?? _doc;
            Retry(() => Put(on, property, value));
        }

        public void Command(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return;
            EnsureOpen();
            // The trailing newline ends the command line the way Enter would. A command that
            // already ends in "\n" is sent unchanged.
            var text = command.EndsWith("\n", StringComparison.Ordinal) ? command : command + "\n";

            Retry(() => Invoke(_doc, "SendCommand", text));
        }

        public void ZoomExtents()
        {
            EnsureOpen();
            Retry(() => Invoke(_app, "ZoomExtents"));
        }

        public void Save()
        {
            EnsureOpen();
            Retry(() => Invoke(_doc, "Save"));
            _log("نقشه ذخیره شد.");
        }

        public void SaveAs(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("مسیر ذخیره خالی است.");
            EnsureOpen();

            // SaveAs با پسوند dxf نقشهٔ باز را به DXF «تبدیل» می‌کند و همین نقشه وصل می‌ماند.
            if ((Path.GetExtension(path) ?? "").ToLowerInvariant() == ".dxf")
                throw new InvalidOperationException(
                    "خروجی DXF از این راه ساخته نمی‌شود. با پسوند dwg. ذخیره کنید، یا اگر واقعاً DXF لازم است در summary بنویسید تا اضافه شود.");

            Renamed(path, () => Retry(() => Invoke(_doc, "SaveAs", path)));
            _log("نقشه ذخیره شد: " + Path.GetFileName(path));
        }

        ////////////////////////////////////////////////////////////
        /// واسطهٔ خام و تلاش دوباره
        ////////////////////////////////////////////////////////////

        private static object Invoke(object target, string name, params object[] args)
        {
            if (target == null) throw new InvalidOperationException("شیء اتوکد در دسترس نیست — متد «" + name + "» روی چیزی صدا زده شد که وجود ندارد.");
            // Late binding through InvokeMember: COM errors arrive wrapped in
            // TargetInvocationException.
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }

        private static object Read(object target, string name)
        {
            if (target == null) throw new InvalidOperationException("شیء اتوکد در دسترس نیست — ویژگی «" + name + "» خوانده نشد.");
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, new object[0]);
        }

        private static void Put(object target, string name, object value)
        {
            if (target == null) throw new InvalidOperationException("شیء اتوکد در دسترس نیست — ویژگی «" + name + "» نوشته نشد.");
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
        }

        // اتوکد وقتی مشغول است تماس COM را پس می‌زند؛ هر نیم ثانیه دوباره تلاش می‌کنیم.
        // خطاهای دیگر همان بار اول بیرون می‌روند.
        private static object Retry(Func<object> action, int attempts = 360)
        {
            for (var attempt = 0; ; attempt++)
            {
                try { return action(); }
                catch (Exception ex)
                {
                    // Any error other than busy is rethrown at once, unwrapped.
                    if (!IsBusy(ex)) throw Unwrap(ex);
                    if (attempt >= attempts)
                        throw new InvalidOperationException(
                            "اتوکد " + (attempts / 2) + " ثانیه جواب نداد («مشغولم»). اگر اتوکد باز است، ببینید دستوری در جریان یا پنجره‌ای منتظرِ پاسخ نباشد، یا اتوکد را ببندید تا برنامه نسخهٔ تازه‌ای باز کند؛ بعد دوباره اجرا کنید.", Unwrap(ex));
                    // اگر خودمان پنجره را مخفی کرده بودیم و بعد از ۲۵ ثانیه هنوز مشغول است،
                    // پنجره را نشان می‌دهیم که بفهمیم چه دیالوگی منتظر پاسخ مانده.
                    if (attempt == 50 && _unhideIfHidden != null) _unhideIfHidden();

                    if (attempt > 0 && attempt % 30 == 0)
                        _busyLog("اتوکد مشغول است — صبر می‌کنم (" + (attempt / 2) + " ثانیه)...");

                    Thread.Sleep(500);
                }
            }
        }

        private static void Retry(Action action, int attempts = 360) =>
            Retry(() => { action(); return null; }, attempts);

        // خطاهای «مشغولم»:
        //   RPC_E_SERVERCALL_RETRYLATER — 0x8001010A
        //   RPC_E_CALL_REJECTED         — 0x80010001
        private static bool IsBusy(Exception ex)
        {
            if (!(Unwrap(ex) is COMException com)) return false;
            // Cast to uint so the values compare with the hex codes above, which exceed
            // int.MaxValue.
            var error = (uint)com.ErrorCode;
            return error == 0x8001010A || error == 0x80010001;
        }

        // InvokeMember خطای اصلی را در TargetInvocationException می‌پیچد
        private static Exception Unwrap(Exception ex)
        {
            return ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
        }

        ////////////////////////////////////////////////////////////
        /// بستن
        ////////////////////////////////////////////////////////////

        public void Dispose()
        {
            // قفل اتوکد در هر حالتی آزاد می‌شود، حتی وقتی باز کردن نقشه هم شکست خورده باشد
            try { DisposeCad(); }
            finally
            {
                // The lock is released even when DisposeCad throws, and even when nothing was ever
                // opened.
                if (_lock != null) _lock.Dispose();
                _lock = null;
            }
        }

        private void DisposeCad()
        {
            if (_app == null) return;

            // With KeepOpen, the drawing stays open in AutoCAD and is dropped from the CadOrphans
            // record.
            if (KeepOpen)
            {
                _log("اتوکد باز ماند. بستنش با خودتان.");
                CadOrphans.Forget(DocPath());
            }
            else
            {
                try
                {
                    var doomed = DocPath();

                    // بدون ذخیرهٔ دوباره می‌بندیم تا دیالوگ ذخیره اتوکد را مشغول نگه ندارد
                    if (_doc != null) Retry(() => Invoke(_doc, "Close", false), 120);
                    // Reached only when Close succeeded. On failure the path stays remembered.
                    CadOrphans.Forget(doomed);
                }
                catch (Exception ex)
                {
                    _log("نقشه در اتوکد باز ماند؛ می‌توانید خودتان ببندیدش (" + Unwrap(ex).Message + ")");
                }

                // Quit is sent only to an instance this run started.
                if (_startedByUs)
                {
                    // Leftover blank drawings are closed before Quit.
                    try { CloseBlankDocs(); } catch { }

                    try { Retry(() => Invoke(_app, "Quit"), 120); } catch { }

                    // اگر پنهان بود و Quit بی‌نتیجه ماند، پردازهٔ خودمان را می‌بندیم
                    if (_currentlyHidden && _startedPid > 0) EnsureHiddenProcessClosed(_startedPid);
                }
            }

            // After this reset, the next access opens AutoCAD again from scratch. The lock is
            // reset separately, in Dispose.
            _unhideIfHidden = null;
            _currentlyHidden = false;
            _startedPid = 0;
            _modelSpace = null;
            _doc = null;
            _app = null;
            _opened = false;
            _blockNames = null;
            _currentLayer = null;
        }

        // فقط نقشه‌های خالیِ ذخیره‌نشده‌ای که اتوکد خودش ساخته (Drawing1.dwg و مانند آن) بسته می‌شوند
        private void CloseBlankDocs()
        {
            // Each call here waits at most 20 attempts, about 10 s.
            var documents = Retry(() => Read(_app, "Documents"), 20);
            // The loop runs backwards, so closing a document does not shift the indexes still to
            // visit.
            for (var i = Convert.ToInt32(Retry(() => Read(documents, "Count"), 20)) - 1; i >= 0; i--)
            {
                var doc = Retry(() => Invoke(documents, "Item", i), 20);
                string path = "", name = "";
                try { path = Convert.ToString(Read(doc, "FullName")); name = Convert.ToString(Read(doc, "Name")); }
                catch { continue; }

                // A blank FullName means the drawing was never saved.
                if (string.IsNullOrWhiteSpace(path) &&
                    name.StartsWith("Drawing", StringComparison.OrdinalIgnoreCase))
                {
                    try { Retry(() => Invoke(doc, "Close", false), 20); } catch { }
                }
            }
        }

        /// <summary>
        /// مسیر نقشهٔ باز، یا اگر خوانده نشد، مسیری که خودمان نگه داشته‌ایم.
        /// </summary>
        private string DocPath()
        {
            string live = null;
            try { if (_doc != null) live = Convert.ToString(Read(_doc, "FullName")); } catch { }

            // بعد از SaveAs نام زنده عوض می‌شود و نام قدیمی را پشت سر می‌گذاریم
            if (!string.IsNullOrWhiteSpace(live) &&
                !string.Equals(live, _drawingCopyPath, StringComparison.OrdinalIgnoreCase))
                CadOrphans.Forget(_drawingCopyPath);

            return string.IsNullOrWhiteSpace(live) ? _drawingCopyPath : live;
        }

        private static Action<string> _busyLog = _ => { };

        // شناسهٔ پردازه‌های acad پیش از باز کردن
        private static HashSet<int> SnapshotAcadPids()
        {
            var before = new HashSet<int>();
            try { foreach (var p in System.Diagnostics.Process.GetProcessesByName("acad")) before.Add(p.Id); }
            catch { }
            return before;
        }

        private static int FindNewAcadPid(HashSet<int> before)
        {
            // The first acad process missing from the snapshot is returned, or 0 if there is none.
            try { foreach (var p in System.Diagnostics.Process.GetProcessesByName("acad")) if (!before.Contains(p.Id)) return p.Id; }
            catch { }
            return 0;
        }

        // صبر کوتاهی تا اتوکد خودش بسته شود، وگرنه پردازه بسته می‌شود
        private static void EnsureHiddenProcessClosed(int pid)
        {
            try
            {
                var p = System.Diagnostics.Process.GetProcessById(pid);
                // The process gets 5 s to exit on its own before it is killed.
                if (!p.HasExited && !p.WaitForExit(5000))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch { }
        }

    }
}
