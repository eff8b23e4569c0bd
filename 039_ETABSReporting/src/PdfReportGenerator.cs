using System;
using System.IO;

namespace ETABS.Reporting
{
    /// <summary>
    /// تولید PDF با همان موتور Word:
    /// پس از ساخت فایل Word، اگر Microsoft Word نصب باشد Word را از راه Automation صدا می‌زنیم
    /// و با خود Word به PDF ذخیره می‌کنیم.
    /// </summary>
    public class PdfReportGenerator
    {
        /// <summary>
        /// Writes a PDF beside the .docx with the same base name. It throws on a missing file, when
        /// Word is not registered, or when Word itself fails. Tables of contents and fields are not
        /// refreshed here.
        /// </summary>
        public string ConvertDocxToPdf(string docxPath)
        {
            if (!File.Exists(docxPath))
                throw new FileNotFoundException("فایل Word یافت نشد", docxPath);

            // For example, report.docx becomes report.pdf in the same folder.
            string pdfPath = Path.ChangeExtension(docxPath, ".pdf");

            // Microsoft Word از راه Automation: فونت‌ها، راست‌به‌چپ‌بودن، فهرست و تقسیم صفحه حفظ می‌شوند.
            Type wordType = Type.GetTypeFromProgID("Word.Application");
            // A null type means the Word ProgID is not registered, and control falls through to
            // the exception at the end.
            if (wordType != null)
            {
                object wordApp = null, docs = null, doc2 = null;
                try
                {
                    // Each call starts its own Word instance, which the finally block quits.
                    wordApp = Activator.CreateInstance(wordType);
                    SetProp(wordApp, "Visible", false);
                    docs = GetProp(wordApp, "Documents");
                    // Arguments are positional, and Type.Missing leaves a parameter at Word's
                    // default.
                    doc2 = InvokeMethod(docs, "Open", new object[]
                    {
                        docxPath,            // FileName
                        Type.Missing,        // ConfirmConversions
                        false,               // ReadOnly
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing,
                        false                // AddToRecentFiles
                    });
                    // SaveAs2 = PDF (17). چون SaveAs2 در COM ممکن است ثبت نباشد،
                    // اگر آرگمان‌های ۱۶‌گانه را نپذیرفت، SaveAs (۱۶ آرگمان) امتحان می‌شود.
                    try
                    {
                        // Any exception from SaveAs2 triggers the SaveAs retry with the same
                        // arguments. An error from the retry propagates.
                        InvokeMethod(doc2, "SaveAs2", new object[]
                        {
                            pdfPath, 17,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing,
                        });
                    }
                    catch
                    {
                        InvokeMethod(doc2, "SaveAs", new object[]
                        {
                            pdfPath, 17,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing,
                        });
                    }
                    // false discards unsaved changes so Word does not prompt.
                    InvokeMethod(doc2, "Close", new object[] { false, Type.Missing, Type.Missing });
                    // The finally block runs before the caller receives the path, so Word has
                    // already been quit by then.
                    return pdfPath;
                }
                finally
                {
                    // هستهٔ Word پس از Quit تا آزادسازی اشیای COM فایل PDF را قفل نگه می‌دارد.
                    try { if (wordApp != null) InvokeMethod(wordApp, "Quit", new object[] { false, Type.Missing, Type.Missing }); }
                    catch { }
                    // Objects are released in reverse order of acquisition: document, collection,
                    // application.
                    try { if (doc2   != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(doc2); }   catch { }
                    try { if (docs   != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(docs); }   catch { }
                    try { if (wordApp != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp); } catch { }
                    // Collect followed by WaitForPendingFinalizers clears any remaining wrappers
                    // so the Word process can exit.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            // This is reached only when the ProgID lookup returned null. Every path through the
            // try either returns or throws.
            throw new InvalidOperationException(
                "Microsoft Word روی این سیستم نصب نیست. برای تولید PDF لطفاً Word را نصب کنید یا فقط از خروجی Word استفاده نمایید.");
        }

        /// <param name="errorMessage">علت ناکامی در صورت شکست تولید PDF.</param>
        public string TryConvertDocxToPdf(string docxPath, out string errorMessage)
        {
            // Null means success. On failure the return value is null and this holds the message.
            errorMessage = null;
            // Every exception, including a missing file or a missing Word installation, becomes a
            // null result instead of propagating.
            try   { return ConvertDocxToPdf(docxPath); }
            catch (Exception ex) { errorMessage = ex.Message; return null; }
        }

        /// <summary>فایل Word را باز می‌کند، فهرست‌ها و فیلدها را به‌روز و ذخیره می‌کند
        /// و از همان نسخه PDF صادر می‌کند.</summary>
        public string TryUpdateAndExportBooklet(string docxPath, out string errorMessage)
        {
            errorMessage = null;
            Type wordType;
            try { wordType = Type.GetTypeFromProgID("Word.Application"); } catch (Exception) { wordType = null; }
            // In this case no Word process is started and the .docx is left as it is.
            if (wordType == null)
            {
                errorMessage = "Microsoft Word روی این سیستم نصب نیست؛ فایلِ Word ساخته شد ولی PDF نه.";
                return null;
            }
            object wordApp = null, docs = null, doc2 = null;
            try
            {
                wordApp = Activator.CreateInstance(wordType);
                SetProp(wordApp, "Visible", false);
                try { SetProp(wordApp, "DisplayAlerts", 0); } catch { }   // بدون سؤال/پنجرهٔ ذخیره
                docs = GetProp(wordApp, "Documents");
                // The arguments are FileName, ConfirmConversions, ReadOnly and AddToRecentFiles.
                // ReadOnly must stay false because the document is saved after the update.
                doc2 = InvokeMethod(docs, "Open", new object[]
                {
                    docxPath, false, false, false
                });
                // دو بار به‌روزرسانی تا شماره‌صفحه‌های فهرست پس از چیدمان نهایی درست شوند.
                for (int pass = 0; pass < 2; pass++)
                {
                    // A failed TOC update is ignored so the field update and the export still run.
                    try
                    {
                        object toc = GetProp(doc2, "TablesOfContents");
                        int n = Convert.ToInt32(GetProp(toc, "Count"));
                        // Word collections are indexed from 1.
                        for (int k = 1; k <= n; k++)
                            InvokeMethod(InvokeMethod(toc, "Item", new object[] { k }), "Update", new object[] { });
                    }
                    catch { }
                    // Fields are updated even when the TOC update failed, and errors here are
                    // ignored too.
                    try { InvokeMethod(GetProp(doc2, "Fields"), "Update", new object[] { }); } catch { }
                }
                // Saving writes the refreshed TOC back into the .docx, so the Word file and the
                // PDF match.
                InvokeMethod(doc2, "Save", new object[] { });
                string pdf = Path.ChangeExtension(docxPath, ".pdf");
                // آرگمان‌ها کامل و بدون null:
                InvokeMethod(doc2, "ExportAsFixedFormat", new object[]
                {
                    pdf,            // OutputFileName
                    17,            // ExportFormat: wdExportFormatPDF
                    false,         // OpenAfterExport
                    0, 0,          // OptimizeFor, Range (AllDocument)
                    1, 1,          // From, To page (unused in AllDocument mode)
                    0,             // Item: wdExportDocumentContent
                    true,          // IncludeDocProps  (Title, Author …)
                    true,          // KeepIRM
                    1,             // CreateBookmarks: wdExportCreateHeadingBookmarks
                    true,          // DocStructureTags
                    true,          // BitmapMissingFonts
                    false,         // UseISO19005_1    (PDF/A کاهش می‌دهد فونت/تصویر)
                });
                InvokeMethod(doc2, "Close", new object[] { false, Type.Missing, Type.Missing });
                // Cleared so the finally block does not close the document a second time.
                doc2 = null;
                return pdf;
            }
            catch (Exception ex) { errorMessage = (ex.InnerException ?? ex).Message; return null; }
            finally
            {
                // doc2 is non-null here only when a step after Open failed. The document is closed
                // without saving.
                try { if (doc2    != null) InvokeMethod(doc2,    "Close", new object[] { false, Type.Missing, Type.Missing }); } catch { }
                try { if (wordApp != null) InvokeMethod(wordApp, "Quit",  new object[] { false, Type.Missing, Type.Missing }); } catch { }
                if (docs    != null) try { System.Runtime.InteropServices.Marshal.ReleaseComObject(docs); }    catch { }
                if (wordApp != null) try { System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp); } catch { }
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        // ================== Reflection-based Word COM helpers (no compile-time COM reference) ==================
        private static object GetProp(object obj, string name) =>
            obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, obj, null);
        /// <summary>
        /// InvokeMember on a COM object's runtime type makes a late-bound call, so a member name
        /// Word lacks fails only at run time.
        /// </summary>
        private static void SetProp(object obj, string name, object value) =>
            obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { value });
        /// <summary>
        /// Exceptions raised inside Word arrive wrapped in TargetInvocationException, and the inner
        /// exception carries Word's own message.
        /// </summary>
        private static object InvokeMethod(object obj, string name, object[] args) =>
            obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
    }
}
