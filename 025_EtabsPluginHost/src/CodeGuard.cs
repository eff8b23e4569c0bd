/*
 * Scans generated C# syntax trees for banned APIs before they are compiled and returns one
 * CompileError per finding, with an empty list meaning the code may proceed. Check builds a single
 * compilation over all trees so that a semantic model is available, then runs four independent
 * passes on each tree: namespaces, unsafe and native declarations, bare identifiers, and member
 * calls. All passes append to the same problems list through Add, which gives each finding the
 * "SEC" code and a 1-based position. Every rule is matched by ordinal, case-sensitive text against
 * the three tables below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Etabs.PluginHost
{
    /// <summary>
    /// کدی که مدل تولید می‌کند قبل از کامپایل گشته می‌شود — همهٔ فایل‌هایی که همین نوبت ساخته شده‌اند.
    ///
    /// اجرای برنامهٔ دیگر، شبکه، رجیستری، پاک کردن فایل و پوشه، فراخوانی کد بومی، بستن ناگهانی برنامه
    /// و بارگذاری کد از جای دیگر مجاز نیست.
    /// </summary>
    internal static class CodeGuard
    {
        /// <summary>
        /// Simple names reported wherever they appear as an identifier, whatever they resolve to;
        /// the value is the reason shown to the user.
        /// </summary>
        static readonly Dictionary<string, string> BannedNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Process",               "اجرای برنامهٔ دیگر روی سیستم کاربر" },
            { "ProcessStartInfo",      "اجرای برنامهٔ دیگر روی سیستم کاربر" },
            { "Registry",              "دستکاری رجیستری ویندوز" },
            { "RegistryKey",           "دستکاری رجیستری ویندوز" },
            { "WebClient",             "ارتباط با اینترنت" },
            { "HttpClient",            "ارتباط با اینترنت" },
            { "WebRequest",            "ارتباط با اینترنت" },
            { "HttpWebRequest",        "ارتباط با اینترنت" },
            { "TcpClient",             "ارتباط با شبکه" },
            { "Socket",                "ارتباط با شبکه" },
            { "Marshal",               "فراخوانی کد بومی" },
            { "AppDomain",             "بارگذاری کد از جای دیگر" },
            { "Activator",             "ساختن نمونه از راه بازتاب" },
            { "GetMethod",             "دسترسی به اعضا از راه بازتاب" },
            { "GetMethods",            "دسترسی به اعضا از راه بازتاب" },
            { "GetMember",             "دسترسی به اعضا از راه بازتاب" },
            { "GetMembers",            "دسترسی به اعضا از راه بازتاب" },
            { "InvokeMember",          "دسترسی به اعضا از راه بازتاب" },
            { "GetConstructor",        "دسترسی به اعضا از راه بازتاب" },
            { "GetConstructors",       "دسترسی به اعضا از راه بازتاب" },
            { "GetRuntimeMethod",      "دسترسی به اعضا از راه بازتاب" },
            { "GetRuntimeMethods",     "دسترسی به اعضا از راه بازتاب" },
            { "GetDeclaredMethod",     "دسترسی به اعضا از راه بازتاب" },
            { "DeclaredMethods",       "دسترسی به اعضا از راه بازتاب" },
        };

        /// <summary>
        /// Keys are "Type.Member" strings compared against the text CheckMemberCalls builds, so
        /// only that exact two-part shape matches.
        /// </summary>
        static readonly Dictionary<string, string> BannedCalls = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "File.Delete",           "پاک کردن فایل کاربر" },
            { "Directory.Delete",      "پاک کردن پوشهٔ کاربر" },
            { "FileInfo.Delete",       "پاک کردن فایل کاربر" },
            { "DirectoryInfo.Delete",  "پاک کردن پوشهٔ کاربر" },
            { "FileSystemInfo.Delete", "پاک کردن فایل یا پوشهٔ کاربر" },
            { "Environment.Exit",      "بستن ناگهانی برنامه" },
            { "Environment.FailFast",  "بستن ناگهانی برنامه" },
            { "Assembly.Load",         "بارگذاری کد از جای دیگر" },
            { "Assembly.LoadFrom",     "بارگذاری کد از جای دیگر" },
            { "Assembly.LoadFile",     "بارگذاری کد از جای دیگر" },
            { "Type.GetType",          "بارگذاری کد از جای دیگر" },
        };

        /// <summary>
        /// A key also covers every deeper namespace beneath it, because matching accepts the key
        /// itself or the key followed by a dot.
        /// </summary>
        static readonly Dictionary<string, string> BannedNamespaces = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "System.Net",                    "ارتباط با اینترنت" },
            { "System.Net.Http",               "ارتباط با اینترنت" },
            { "System.Net.Sockets",            "ارتباط با شبکه" },
            { "Microsoft.Win32",               "دستکاری رجیستری ویندوز" },
            { "System.Runtime.InteropServices","فراخوانی کد بومی" },
        };

        /// <summary>همهٔ درخت‌ها را می‌گردد و فهرستِ ایرادها را برمی‌گرداند؛ فهرستِ خالی یعنی کد مجاز است.</summary>
        public static List<CompileError> Check(IEnumerable<SyntaxTree> trees)
        {
            // One list is shared by every tree and every pass, so findings from all files come
            // back together, in the order they were found.
            var problems = new List<CompileError>();
            // نوعِ نمونه‌ها (مثل FileInfo) از mscorlib شناخته می‌شود.
            var types = CSharpCompilation.Create(null, trees, new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) });
            foreach (SyntaxTree tree in trees)
            {
                SyntaxNode root = tree.GetRoot();
                // A tree without a path gets an empty file name rather than a null.
                string file = Path.GetFileName(tree.FilePath ?? "");
                CheckUsings(root, file, problems);
                CheckUnsafeAndExtern(root, file, problems);
                CheckIdentifiers(root, file, problems);
                // The semantic model must come from the same compilation that contains this tree.
                CheckMemberCalls(root, types.GetSemanticModel(tree), file, problems);
            }
            return problems;
        }

        static void CheckUsings(SyntaxNode root, string file, List<CompileError> problems)
        {
            // Only the directive's name text is compared, so an alias is judged by its target
            // name.
            foreach (var u in root.DescendantNodes().OfType<UsingDirectiveSyntax>())
            {
                // Some alias forms have no Name, and those directives are skipped.
                if (u.Name == null) continue;
                string text = u.Name.ToString();
                foreach (var ns in BannedNamespaces)
                {
                    if (text == ns.Key || text.StartsWith(ns.Key + ".", StringComparison.Ordinal))
                        Add(problems, file, u, "استفاده از " + text + " مجاز نیست — " + ns.Value + ".");
                }
            }

            // Catches fully qualified uses that bypass using directives, such as System.Net.Dns in
            // an expression.
            foreach (var n in root.DescendantNodes())
            {
                if (!(n is QualifiedNameSyntax || n is MemberAccessExpressionSyntax)) continue;
                // Only the outermost dotted node is examined; for System.Net.Http.HttpClient the
                // inner System.Net and System.Net.Http nodes are skipped, so the full chain yields
                // one check.
                if (n.Parent is QualifiedNameSyntax || n.Parent is MemberAccessExpressionSyntax) continue;
                // Using directives were already handled by the first loop.
                if (n.FirstAncestorOrSelf<UsingDirectiveSyntax>() != null) continue;
                // Removing whitespace makes "System . Net" compare equal to "System.Net".
                string text = string.Concat(n.ToString().Where(c => !char.IsWhiteSpace(c)));
                // "global::" is eight characters long, so global::System.Net becomes System.Net.
                if (text.StartsWith("global::", StringComparison.Ordinal)) text = text.Substring(8);
                foreach (var ns in BannedNamespaces)
                {
                    if (text == ns.Key || text.StartsWith(ns.Key + ".", StringComparison.Ordinal))
                    {
                        Add(problems, file, n, "استفاده از " + ns.Key + " مجاز نیست — " + ns.Value + ".");
                        // Stops at the first matching key, so a node is reported at most once.
                        break;
                    }
                }
            }
        }

        static void CheckUnsafeAndExtern(SyntaxNode root, string file, List<CompileError> problems)
        {
            foreach (var node in root.DescendantNodes().OfType<UnsafeStatementSyntax>())
                Add(problems, file, node, "بلوک unsafe مجاز نیست — دسترسی مستقیم به حافظه.");

            foreach (var node in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
            {
                foreach (var mod in node.Modifiers)
                {
                    string m = mod.ValueText;
                    // Both modifiers are checked on every method, so a method marked with both
                    // produces two findings.
                    if (m == "extern" || m == "unsafe")
                        Add(problems, file, node, "متد " + m + " مجاز نیست — فراخوانی کد بومی.");
                }
            }

            foreach (var node in root.DescendantNodes().OfType<AttributeSyntax>())
            {
                string name = node.Name.ToString();
                // Only the bare attribute name is compared here; a qualified
                // System.Runtime.InteropServices.DllImport is reported instead by the namespace
                // scan in CheckUsings.
                if (name == "DllImport" || name == "DllImportAttribute")
                    Add(problems, file, node, "DllImport مجاز نیست — فراخوانی کد بومی.");
            }
        }

        static void CheckIdentifiers(SyntaxNode root, string file, List<CompileError> problems)
        {
            foreach (var node in root.DescendantNodes().OfType<IdentifierNameSyntax>())
            {
                string why;
                // Matching is by spelling alone, so a user-declared member named Socket or
                // GetMethod is reported too, while "process" in lower case is not.
                if (BannedNames.TryGetValue(node.Identifier.ValueText, out why))
                    Add(problems, file, node, "استفاده از " + node.Identifier.ValueText + " مجاز نیست — " + why + ".");
            }
        }

        /// <summary>فراخوانی‌هایی مثل File.Delete، زیرا خودِ File و Directory مجازند.</summary>
        static void CheckMemberCalls(SyntaxNode root, SemanticModel model, string file, List<CompileError> problems)
        {
            // Every member access is checked, not only invocations, so File.Delete passed as a
            // method group is also reported.
            foreach (var node in root.DescendantNodes().OfType<MemberAccessExpressionSyntax>())
            {
                string target = node.Expression.ToString();
                string action = node.Name.Identifier.ValueText;

                int dot = target.LastIndexOf('.');
                // Keeps only the last segment: "System.IO.File" becomes "File". A target ending in
                // a dot is left unchanged.
                if (dot >= 0 && dot + 1 < target.Length) target = target.Substring(dot + 1);
                // نمونه‌ای مثل new FileInfo(path) نامِ کلاسش را در متن ندارد؛ نوعِ System.IO آن جایش می‌نشیند.
                ITypeSymbol type = model.GetTypeInfo(node.Expression).Type;
                // For an instance such as new FileInfo(p).Delete the text gives no class name, so
                // the System.IO type name replaces it, yielding "FileInfo.Delete".
                if (type != null && type.ContainingNamespace?.ToDisplayString() == "System.IO") target = type.Name;

                // Example: System.IO.Directory.Delete(path) gives target "Directory" and action
                // "Delete", so call is "Directory.Delete", which is in BannedCalls.
                string call = target + "." + action;
                string why;
                if (BannedCalls.TryGetValue(call, out why))
                    Add(problems, file, node, "استفاده از " + call + " مجاز نیست — " + why + ".");
            }
        }

        static void Add(List<CompileError> problems, string file, SyntaxNode node, string message)
        {
            // Roslyn positions are zero-based, so one is added to the line and the column below.
            var span = node.GetLocation().GetLineSpan();
            problems.Add(new CompileError
            {
                File = file,
                Line = span.StartLinePosition.Line + 1,
                Column = span.StartLinePosition.Character + 1,
                Code = "SEC",
                Message = message
            });
        }
    }
}
