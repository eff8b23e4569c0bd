// Example host for the ETABS 2016 bridge (050): it plays the part of ETABS 2016, whose API is the
// stand-in in stubs/ETABS2016. It copies the stand-in model, makes an .ep16 from two e2k texts with
// 056's exporter (unless a package is given), runs cPlugin and prints what the dialogs and Finish report.
// Usage: Etabs16Example [workDir] [package.ep16]   (WinForms: run under xvfb-run where there is no display)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ETABS.Core.Services;
using ETABS2016;

namespace Etabs16Bridge.Example
{
    internal static class Program
    {
        sealed class Host : cPluginCallback
        {
            public int? Finished;
            public void Finish(int iVal) { Finished = iVal; }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "etabs16-example");
            Directory.CreateDirectory(work);
            string modelPath = Path.Combine(work, "Model16.EDB");
            File.Copy(Path.Combine(data, "model16.json"), modelPath, true);

            string pkg = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(work, "changes.ep16");
            if (args.Length < 2)
            {
                var sum = Etabs16DiffExporter.GenerateFromE2k(Path.Combine(data, "original.e2k"), Path.Combine(data, "final.e2k"), pkg);
                Console.WriteLine("Package: " + pkg + " (sections " + sum.NewRectSections + "+" + sum.NewSlabSections + ", frame sections " + sum.ChangedFrameSections
                    + ", modifiers " + sum.ChangedFrameModifiers + ", area sections " + sum.ChangedAreaSections + ", loads " + sum.ChangedFrameLoads + "+" + sum.ChangedAreaLoads
                    + ", combos " + sum.ChangedCombos + ")");
            }
            // The plug-in takes this file instead of asking with its open dialog.
            Environment.SetEnvironmentVariable("ETABS16_PACKAGE", pkg);

            var model = new cSapModel();
            if (model.File.OpenFile(modelPath) != 0) { Console.WriteLine("Cannot open " + modelPath); return 2; }

            var plugin = new Etabs16Bridge.cPlugin();
            string info = "";
            plugin.Info(ref info);
            Console.WriteLine("Info: " + info);

            // A person would read and close each modal dialog; this timer does it and prints the text.
            var timer = new Timer { Interval = 250 };
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Console.WriteLine("Dialog [" + f.Text + "]:\n" + DialogText(f));
                    f.Close();
                }
            };
            timer.Start();

            var host = new Host();
            cPluginCallback cb = host;
            plugin.Main(ref model, ref cb);
            timer.Stop();
            Console.WriteLine("Finish: " + (host.Finished.HasValue ? host.Finished.Value.ToString() : "not called"));
            return host.Finished.HasValue ? 0 : 1;
        }

        static string DialogText(Control c)
        {
            var parts = new List<string>();
            // Mono's message box draws its text itself and keeps it in this field.
            var field = c.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) parts.Add(field.GetValue(c) as string);
            foreach (Control k in c.Controls) parts.Add(k is TextBoxBase ? k.Text : DialogText(k));
            return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }
}
