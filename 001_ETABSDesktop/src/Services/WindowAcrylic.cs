/*
 * Asks the Desktop Window Manager to draw the system transient-window backdrop behind a WPF
 * window. The call waits for SourceInitialized, because only then does the window have a native
 * handle. Any failure is swallowed, and the window keeps its normal background.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ETABS.Desktop.Services
{
    /// <summary>The acrylic backdrop of Windows 11 behind a window; older systems keep the plain background.</summary>
    public static class WindowAcrylic
    {
        /// <summary>
        /// These are the attribute id and value passed to DwmSetWindowAttribute, kept as named
        /// constants.
        /// </summary>
        const int DWMWA_SYSTEMBACKDROP_TYPE = 38, DWMSBT_TRANSIENTWINDOW = 3;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Attach(Window window)
        {
            if (window == null) return;
            window.SourceInitialized += (s, e) =>
            {
                try
                {
                    // The value is passed by reference with its size in bytes, as the native call
                    // expects.
                    int backdrop = DWMSBT_TRANSIENTWINDOW;
                    DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));
                }
                catch { }
            };
        }
    }
}
