/*
 * Links the .epp extension to the running program under the current user's Software\Classes by
 * writing four registry values. EnsureRegistered builds the quoted command and icon strings from
 * the entry assembly's location and ORs together the results of Set, which writes a value only
 * when it differs from the stored one. The shell is notified and the command logged only when at
 * least one value changed. Any exception is logged and swallowed, so a failed registration does
 * not stop the caller.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BraroVel.App.Services
{
    /// <summary>
    /// پسوندِ <c>.epp</c> را به خودِ برنامه وصل می‌کند تا دابل‌کلیک روی
    /// فایل آن را در برنامه باز کند.
    ///
    /// اتصال در HKEY_CURRENT_USER است تا بدونِ دسترسیِ ادمین اِعمال شود.
    /// </summary>
    public static class FileAssociation
    {
        public const string ProgId = "brarovel.project";

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        public static void EnsureRegistered()
        {
            bool changed = false;
            try
            {
                string exe = Assembly.GetEntryAssembly().Location;
                // Both the exe path and %1 are quoted, so paths with spaces stay single arguments.
                string command = "\"" + exe + "\" \"%1\"";
                string icon = "\"" + exe + "\",0";
                changed |= Set(@"Software\Classes\.epp", null, ProgId);
                changed |= Set(@"Software\Classes\" + ProgId, null, "پروژهٔ brarovel");
                changed |= Set(@"Software\Classes\" + ProgId + @"\DefaultIcon", null, icon);
                changed |= Set(@"Software\Classes\" + ProgId + @"\shell\open\command", null, command);
                if (changed)
                {
                    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED
                    AppLog.Write("file association registered: " + command);
                }
            }
            catch (Exception ex) { AppLog.Write("file association: " + ex.Message); }
        }

        static bool Set(string path, string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
            {
                if (k == null) return false;
                // A null name means the key's default value. Set returns true only when it
                // actually wrote something.
                if (string.Equals(k.GetValue(name ?? "") as string, value, StringComparison.Ordinal)) return false;
                k.SetValue(name ?? "", value);
                return true;
            }
        }
    }
}
