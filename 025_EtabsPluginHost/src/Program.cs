global using Etabs.PluginHost.CA;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Etabs.Sdk;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Etabs.PluginHost
{
    /// <summary>
    /// میزبانِ کنترل‌ها: ETABS.PluginHost.exe "job.json" — پوشهٔ کنترل را بعد از CodeGuard با Roslyn کامپایل می‌کند،
    /// کلاسِ IControl را روی کپیِ مدل اجرا می‌کند و همیشه result.json را می‌نویسد.
    /// </summary>
    static class Program
    {
        static readonly object LogLock = new object();

        static void Log(string line)
        {
            lock (LogLock)
            {
                // درخواستِ مکث دست‌نخورده می‌رود تا برنامهٔ رومیزی آن را بشناسد.
                Console.WriteLine((line ?? "").StartsWith("⏸PAUSE ", StringComparison.Ordinal) ? line : "LOG " + line);
                Console.Out.Flush();
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
#if !CA_HOST
            if (args.Length >= 2 && args[0] == "--spare-etabs")
                return EtabsAccess.LaunchSpare(args[1], args.Length > 2 ? args[2] : null);
#endif
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ETABS.PluginHost.exe \"<job.json>\"");
                return 2;
            }

            string jobPath = Path.GetFullPath(args[0]);
            string jobDir = Path.GetDirectoryName(jobPath);
            JObject job;
            try { job = JObject.Parse(File.ReadAllText(jobPath, Encoding.UTF8)); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("job.json خوانده نشد: " + ex.Message);
                return 2;
            }

            string resultPath = PathOf(job, "resultPath", jobDir) ?? Path.Combine(jobDir, "result.json");
            var result = new JObject();
            try
            {
                result = Run(job, jobDir);
            }
            catch (Exception ex)
            {
                Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Log("خطا: " + e.GetType().Name + ": " + e.Message);
                result = ErrorResult("run", e.Message);
                result["errors"] = new JArray(JObject.FromObject(new CompileError { Code = e.GetType().Name, Message = e.ToString() }));
            }
            File.WriteAllText(resultPath, result.ToString(Formatting.Indented), new UTF8Encoding(false));
            return result.Value<bool>("ok") ? 0 : 1;
        }

        static string PathOf(JObject job, string key, string jobDir)
        {
            string p = (string)job[key];
            if (string.IsNullOrWhiteSpace(p)) return null;
            return Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(jobDir, p));
        }

        static JObject ErrorResult(string stage, string summary)
        {
            return new JObject { ["ok"] = false, ["stage"] = stage, ["passed"] = false, ["summary"] = summary, ["messages"] = new JArray(summary) };
        }

        static JObject Run(JObject job, string jobDir)
        {
            string scriptFolder = PathOf(job, "scriptFolder", jobDir);
            string modelPath = PathOf(job, "modelPath", jobDir);
            string outputFolder = PathOf(job, "outputFolder", jobDir) ?? Path.Combine(jobDir, "output");
            Directory.CreateDirectory(outputFolder);

            if (scriptFolder == null || !Directory.Exists(scriptFolder))
                return ErrorResult("compile", "پوشهٔ کنترل پیدا نشد: " + scriptFolder);

            // ۱) کامپایل
            var errors = new List<CompileError>();
            Type controlType = Compile(scriptFolder, errors);
            if (controlType == null)
            {
                var r = ErrorResult("compile", errors.Count > 0 ? "کدِ کنترل کامپایل نشد." : "کلاسی که IControl را پیاده کند پیدا نشد.");
                r["errors"] = JArray.FromObject(errors);
                return r;
            }

            // ۲) کپیِ کاری مدل در پوشهٔ خروجی
            string modelCopy = CopyModel(modelPath, outputFolder);

            // ۳) زمینهٔ اجرا
            var ctx = new ControlContext(Log)
            {
                ModelPath = modelCopy,
                OutputFolder = outputFolder,
                Settings = ToDictionary(job["settings"] as JObject),
                Inputs = ToDictionary(job["inputs"] as JObject),
            };
            ctx.Code2800Edition = Edition(ctx);
            string host = (string)job["host"] ?? "";
            string ext = ((string)job["hostExtension"] ?? "").ToLowerInvariant();
            bool cadModel = ext == ".dwg" || ext == ".dxf" || host.IndexOf("cad", StringComparison.OrdinalIgnoreCase) >= 0;

            EtabsAccess etabs = null;
            AutoCadAccess cad = null;
            if (!cadModel)
                ctx.Etabs = etabs = new EtabsAccess(modelCopy, jobDir, Log)
                {
                    Visible = ctx.GetBool("showEtabs", true) && !ctx.GetBool("hideEtabs", false),
                    KeepOpen = ctx.GetBool("keepEtabsOpen", false),
#if !CA_HOST
                    Fast = ctx.GetBool("fastMode", false),
                    AttachPid = (int)ctx.GetNumber("etabsAttachPid", 0),
#endif
                    ExePath = ctx.GetText("etabsPath", null),
                };
#if CA_HOST
            // میزبانِ کانادا: برنامه‌ای که با host جور نیست، با پیامِ ناهمخوانی جواب می‌دهد.
            if (!cadModel) ctx.Cad = new MissingCad(host);
            else ctx.Etabs = new MissingEtabs(host);
            if (cadModel)
#endif
            ctx.Cad = cad = new AutoCadAccess(cadModel ? modelCopy : null, outputFolder, Log)
            {
                KeepOpen = ctx.GetBool("keepCadOpen", false),
                TemplatePath = ctx.GetText("cadTemplate", null),
                Owner = Path.GetFileName(scriptFolder),
            };

            // ۴) اجرا روی رشتهٔ STA
            ControlResult cr = null;
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { cr = ((IControl)Activator.CreateInstance(controlType)).Run(ctx); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            // تغییراتِ کنترل در کپیِ مدل می‌ماند تا گامِ بعدی همان را باز کند.
            if (cr != null && etabs != null && etabs.IsOpen)
            {
                try { etabs.Save(); } catch (Exception ex) { Log("ذخیرهٔ مدل: " + ex.Message); }
            }
            try { if (cad != null) cad.Dispose(); } catch (Exception ex) { Log("بستنِ اتوکد: " + ex.Message); }
            try { if (etabs != null) etabs.Dispose(); } catch (Exception ex) { Log("بستنِ ایتبس: " + ex.Message); }

            if (failure != null) throw failure;
            if (cr == null) return ErrorResult("run", "Control returned no result.");
            return ToJson(cr, modelCopy);
        }

        static int Edition(ControlContext ctx)
        {
            double e = ctx.GetNumber("Code2800Edition", 0);
            if (e <= 0) e = ctx.InputNumber("Code2800Edition", 0);
            return e == 4 || e == 5 ? (int)e : 5;
        }

        static Dictionary<string, object> ToDictionary(JObject o)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (o == null) return d;
            foreach (var p in o.Properties())
            {
                JValue v = p.Value as JValue;
                d[p.Name] = v != null ? v.Value : (object)p.Value.ToString(Formatting.None);
            }
            return d;
        }

        /// <summary>مدل (و نسخهٔ متنیِ کنارش) به پوشهٔ خروجی کپی می‌شود و کار روی کپی است.</summary>
        static string CopyModel(string modelPath, string outputFolder)
        {
            if (string.IsNullOrWhiteSpace(modelPath)) return null;
            try
            {
                string copy = Path.Combine(outputFolder, Path.GetFileName(modelPath));
                if (!string.Equals(Path.GetFullPath(modelPath), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
                    File.Copy(modelPath, copy, true);
                foreach (string side in new[] { ".$et", ".e2k" })
                {
                    string s = Path.ChangeExtension(modelPath, side);
                    if (File.Exists(s)) File.Copy(s, Path.ChangeExtension(copy, side), true);
                }
                Log("کپی مدل: " + copy);
                return copy;
            }
            catch (Exception ex)
            {
                Log("کپی مدل ناموفق بود: " + ex.Message);
                return null;
            }
        }

        static Type Compile(string scriptFolder, List<CompileError> errors)
        {
            var parse = new CSharpParseOptions(LanguageVersion.Latest);
            var trees = Directory.GetFiles(scriptFolder, "*.cs", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f, Encoding.UTF8), parse, f, Encoding.UTF8))
                .ToList();

            errors.AddRange(CodeGuard.Check(trees));
            if (errors.Count > 0) return null;

            var compilation = CSharpCompilation.Create("Control_" + Guid.NewGuid().ToString("N"), trees, References(),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
            using (var ms = new MemoryStream())
            {
                var emit = compilation.Emit(ms);
                if (!emit.Success)
                {
                    foreach (var d in emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                    {
                        var span = d.Location.GetLineSpan();
                        errors.Add(new CompileError
                        {
                            File = Path.GetFileName(span.Path ?? ""),
                            Line = span.StartLinePosition.Line + 1,
                            Column = span.StartLinePosition.Character + 1,
                            Code = d.Id,
                            Message = d.GetMessage(CultureInfo.InvariantCulture),
                        });
                    }
                    return null;
                }
                Assembly asm = Assembly.Load(ms.ToArray());
                var found = asm.GetTypes().Where(t => typeof(IControl).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface).ToList();
                if (found.Count != 1)
                {
                    errors.Add(new CompileError { Code = "HOST", Message = found.Count + " کلاسِ IControl پیدا شد؛ دقیقاً یکی لازم است." });
                    return null;
                }
                return found[0];
            }
        }

        static List<MetadataReference> References()
        {
            var refs = new List<MetadataReference>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = path =>
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path) && seen.Add(path)) refs.Add(MetadataReference.CreateFromFile(path));
            };
            foreach (string name in new[] { "mscorlib", "System", "System.Core", "Microsoft.CSharp", "System.Xml", "System.Xml.Linq",
                                            "System.Data", "System.Drawing", "System.IO.Compression", "System.IO.Compression.FileSystem",
                                            "System.Runtime.Serialization", "System.Numerics", "netstandard" })
            {
                try { add(Assembly.Load(name).Location); } catch { }
            }
            add(typeof(IControl).Assembly.Location);
            add(typeof(ETABSv1.cSapModel).Assembly.Location);
            // کتابخانه‌های کنارِ میزبان که کنترل‌ها به آن‌ها نیاز دارند (مثلاً SAFEv1).
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string lib in new[] { "SAFEv1.dll", "Etabs.Plugins.Ca.dll" }) add(Path.Combine(dir, lib));
            return refs;
        }

        static JObject ToJson(ControlResult cr, string modelCopy)
        {
            var json = new JObject
            {
                ["ok"] = true,
                ["stage"] = "done",
                ["passed"] = cr.Passed,
                ["summary"] = cr.Summary ?? "",
                ["messages"] = JArray.FromObject(cr.Messages),
                ["tables"] = new JArray(cr.Tables.Where(t => t != null).Select(t => new JObject
                {
                    ["title"] = t.Title ?? "",
                    ["columns"] = JArray.FromObject(t.Columns),
                    ["rows"] = JArray.FromObject(t.Rows),
                })),
                ["values"] = JObject.FromObject(cr.Values),
                ["errors"] = new JArray(),
                ["modelPath"] = modelCopy,
            };
            if (cr.Report != null) json["report"] = ReportJson(cr.Report, modelCopy);
            return json;
        }

        /// <summary>گزارش به شکلِ PluginReportSpec که برنامهٔ رومیزی می‌خواند.</summary>
        static JObject ReportJson(Report r, string modelCopy)
        {
            return new JObject
            {
                ["Headline"] = r.Headline,
                ["Subtitle"] = r.Subtitle,
                ["Status"] = r.Status,
                ["EtabsFile"] = modelCopy == null ? null : Path.GetFileName(modelCopy),
                ["SummaryParagraphs"] = JArray.FromObject(r.SummaryParagraphs),
                ["Indicators"] = JArray.FromObject(r.Indicators),
                ["Blocks"] = new JArray(r.Blocks.Select(b => new JObject
                {
                    ["Kind"] = b.Kind,
                    ["Title"] = b.Title,
                    ["Level"] = b.Level,
                    ["Text"] = b.Text,
                    ["Bold"] = b.Bold,
                    ["NoteType"] = b.NoteType,
                    ["Description"] = b.Description,
                    ["Table"] = b.Table == null ? null : new JObject
                    {
                        ["Title"] = b.Table.Title,
                        ["Columns"] = JArray.FromObject(b.Table.Columns),
                        ["Rows"] = JArray.FromObject(b.Table.Rows),
                        ["Widths"] = JArray.FromObject(b.Table.Widths),
                        ["Above"] = b.Table.Above,
                        ["Below"] = b.Table.Below,
                    },
                })),
            };
        }
    }
}
