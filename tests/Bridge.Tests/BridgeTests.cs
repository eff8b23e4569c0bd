/*
 * Drives the example host end to end as a separate process, then inspects what it saved. Run
 * starts the host under a virtual display, reads its output, waits for it to exit and reopens
 * Model16.EDB through cSapModel. NewWork gives each test a fresh temporary directory. WritePackage
 * builds an encrypted package, so a test can hand the host one made under another passphrase.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ETABS2016;
using Xunit;

namespace Bridge.Tests
{
    /// <summary>
    /// Runs the example host (050_Etabs16Bridge/example) as ETABS 2016 would start the plug-in:
    /// under xvfb-run, since the plug-in shows WinForms dialogs.
    /// </summary>
    public class BridgeTests
    {
        static string Run(string work, string package, out cSapModel model)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Etabs16Example.exe");
            // -a lets xvfb-run pick a free display number. Each path is quoted, so a path with
            // spaces stays a single argument.
            var psi = new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\" \"" + work + "\"" + (package == null ? "" : " \"" + package + "\""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Keeps any value in the runner's environment from reaching the child process, so only
            // the argument can name a package.
            psi.EnvironmentVariables.Remove("ETABS16_PACKAGE");
            string output;
            using (var p = Process.Start(psi))
            {
                // The output is read to the end before waiting, because waiting first can block
                // for good once the redirected output pipe fills.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "example did not finish");
            }
            model = new cSapModel();
            Assert.Equal(0, model.File.OpenFile(Path.Combine(work, "Model16.EDB")));
            return output;
        }

        static string NewWork()
        {
            // A GUID in N format is 32 hex digits, so no two calls share a directory; nothing here
            // deletes it.
            string work = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            return work;
        }

        [Fact]
        public void PackageFromTwoE2kIsAppliedToTheModel()
        {
            cSapModel m;
            string output = Run(NewWork(), null, out m);

            Assert.Contains("Finish: 0", output);
            Assert.Contains("✔ عملیات با موفقیت انجام شد.", output);

            string sec = "", auto = "", mat = "", file = "", notes = "", guid = "";
            Assert.Equal(0, m.FrameObj.GetSection("1", ref sec, ref auto));
            Assert.Equal("B35X60", sec);
            double d = 0, w = 0; int color = 0;
            Assert.Equal(0, m.PropFrame.GetRectangle("B35X60", ref file, ref mat, ref d, ref w, ref color, ref notes, ref guid));
            // Compared as strings, so the depth and width must format as exactly 0.6 and 0.35.
            Assert.Equal(new[] { "C30", "0.6", "0.35" }, new[] { mat, d.ToString(), w.ToString() });
            double[] mods = null;
            m.FrameObj.GetModifiers("1", ref mods);
            Assert.Equal(new double[] { 1, 1, 1, 1, 0.35, 0.35, 1, 1 }, mods);
            string areaSec = "";
            m.AreaObj.GetProperty("3", ref areaSec);
            Assert.Equal("S20", areaSec);

            // Loads, combos and the design code as the saved model file holds them.
            string json = File.ReadAllText(m.GetModelFilename(true));
            // These are exact substring matches on the saved JSON: field order, quoting and
            // spacing must match what the host writes.
            Assert.Contains("\"Load Pattern\":\"Dead\",\"Load Type\":\"Force\",\"Direction\":\"10\",\"CoordSys\":\"Global\",\"Relative\":\"Yes\",\"DistA\":\"0\",\"DistB\":\"1\",\"ValueA\":\"12\"", json);
            Assert.Contains("\"Load Pattern\":\"Live\",\"Direction\":\"6\",\"CoordSys\":\"Global\",\"Load\":\"3\"", json);
            Assert.Contains("{\"Name\":\"D+L\",\"Type\":\"0\",\"Load Name\":\"Live\",\"Is Combo\":\"No\",\"SF\":\"1.5\"}", json);
            Assert.Contains("{\"Name\":\"ENV\",\"Type\":\"1\",\"Load Name\":\"D+L\",\"Is Combo\":\"Yes\",\"SF\":\"1\"}", json);
            Assert.Contains("\"Value\":\"ACI 318-14\"", json);
            Assert.Contains("\"Locked\":false", json);
        }

        [Fact]
        public void PackageWithAnotherKeyIsRefusedAndTheModelIsLeftAlone()
        {
            string work = NewWork();
            string pkg = Path.Combine(work, "other.ep16");
            WritePackage(pkg, "{\"save\": true, \"setFrameSections\": [{\"label\": \"B1\", \"story\": \"Story1\", \"section\": \"C40X40\"}]}", "ANOTHER_KEY");

            cSapModel m;
            string output = Run(work, pkg, out m);

            // The host reports the error yet still finishes with 0, so the refusal shows only in
            // the message and in the model.
            Assert.Contains("خطا در اجرای تبدیل:", output);
            Assert.Contains("Finish: 0", output);
            string sec = "", auto = "";
            m.FrameObj.GetSection("1", ref sec, ref auto);
            // The package-free run yields B35X60 here; B30X50 shows the model was not changed.
            Assert.Equal("B30X50", sec);
        }

        /// <summary>The .ep16 layout (EP16, IV, AES-256-CBC of the gzip text) under a chosen passphrase.</summary>
        static void WritePackage(string path, string json, string passphrase)
        {
            byte[] gz;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the gzip stream is disposed, and disposing it
                // first writes the gzip footer before ToArray.
                using (var z = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    z.Write(b, 0, b.Length);
                }
                gz = ms.ToArray();
            }
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The 32-byte SHA-256 of the UTF-8 passphrase makes this AES-256; mode and padding
                // stay at the Aes defaults, CBC and PKCS7.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
                aes.GenerateIV();
                // PKCS7 pads to whole 16-byte blocks, so 100 gzip bytes become 112 encrypted
                // bytes.
                byte[] enc = aes.CreateEncryptor().TransformFinalBlock(gz, 0, gz.Length);
                using (var fs = File.Create(path))
                {
                    // Layout: 4 magic bytes, the 16-byte IV at offset 4, then the ciphertext from
                    // offset 20.
                    fs.Write(Encoding.ASCII.GetBytes("EP16"), 0, 4);
                    fs.Write(aes.IV, 0, 16);
                    fs.Write(enc, 0, enc.Length);
                }
            }
        }
    }
}
