using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Etabs.PluginHost.CA
{
    // Which ETABS wrote a model, and what the installed ETABS can open.
    //
    // An ETABS always has an importer for its own older models, so a model never
    // says no to an older ETABS. The reverse has no importer, and it is the only
    // wall that exists.
    internal static class ModelVersion
    {
        // The major version found in the first bytes of a model file; 0 when it
        // cannot be told.
        public static int OfFile(string path)
        {
            try
            {
                // .fdb/.edb only — the containers whose header this reads.
                if (Path.GetExtension(path).ToLowerInvariant() != ".fdb" && Path.GetExtension(path).ToLowerInvariant() != ".edb") return 0;
                // At most 64 bytes are read, and n is smaller for shorter files.
                byte[] buf = new byte[64];
                int n;
                using (FileStream fs = File.OpenRead(path)) n = fs.Read(buf, 0, buf.Length);
                // Two digits, a dot and one or two digits, not part of a longer
                // number: the two leading digits are the version.
                Match marked = Regex.Match(Encoding.ASCII.GetString(buf, 0, n), @"(?<![\d.])(\d{2})\.\d{1,2}(?![\d])");
                return marked.Success ? int.Parse(marked.Groups[1].Value) : 0;
            }
            catch { return 0; }
        }

        // The version of the executable itself, not of the folder it sits in —
        // several versions of ETABS can be installed at once.
        public static int OfExe(string exe)
        {
            try { return FileVersionInfo.GetVersionInfo(exe).FileMajorPart; }
            catch { return 0; }
        }

        // The copy that this ETABS can open: the model itself when its version does
        // not pass the ETABS driving it, otherwise a plain-text export sitting beside
        // it, since ETABS reads those itself.
        public static string PickOpenable(string model, string exe, string program, string[] textExts, string exportHint, Action<string> log)
        {
            // Example: a model of version 23 with ETABS 22 falls through to the text search, while
            // a model of version 21 with ETABS 22 is returned as is.
            int mine = OfFile(model), theirs = OfExe(exe);
            // Unknown on either side means no opinion; only a newer model triggers this.
            if (mine == 0 || theirs == 0 || mine <= theirs) return model;

            log("این فایل با " + program + " " + mine + " ذخیره شده و " + program + " \u0650 نصب\u200Cشده نسخهٔ " + theirs +
                " است؛ نسخهٔ قدیمی فایلِ نسخهٔ تازه\u200Cتر را باز نمی\u200Cکند.");

            string dir = Path.GetDirectoryName(model);
            string stem = Path.GetFileNameWithoutExtension(model);
            // Extensions are tried in order and the first one present wins. The copy always takes
            // the last extension, so model.$et is copied to model_text.e2k.
            foreach (string ext in textExts)
            {
                string named = Path.Combine(dir, stem + ext);
                if (!File.Exists(named)) continue;
                string plain = textExts[textExts.Length - 1];
                string copy = Path.Combine(dir, stem + "_text" + plain);
                // Overwritten every run: a stale copy left over from an earlier run
                // must not be what gets opened.
                File.Copy(named, copy, true);
                log("نسخهٔ متنیِ همراهِ مدل («" + Path.GetFileName(named) + "») پیدا شد و به\u200Cجای آن باز می\u200Cشود — " +
                    program + " " + theirs + " آن را می\u200Cخواند.");
                return copy;
            }
            // This is reached only when no text export sits beside the model.
            throw new InvalidOperationException(
                "این مدل با " + program + " " + mine + " ذخیره شده ولی روی این سیستم " + program + " " + theirs +
                " نصب است و فایلِ نسخهٔ تازه\u200Cتر را باز نمی\u200Cکند. " + exportHint);
        }
    }
}
