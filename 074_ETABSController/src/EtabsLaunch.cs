using ETABS.Core.Services;

namespace ETABS.Controller
{
    /// <summary>
    /// راه‌اندازی ETABS و تعیین نمایش یا پنهان بودن پنجرهٔ آن.
    /// برای اجرای پنهان: مقدار Visible را false کنید.
    /// </summary>
    public static class EtabsLaunch
    {
        /// <summary>true = نمایش کامل پنجره روی دسکتاپ؛ false = اجرای پنهان.</summary>
        public static bool Visible = true;

        /// <summary>
        /// Visible is one static field for the whole process, read at every Start. A null app
        /// returns without starting anything.
        /// </summary>
        public static void Start(ETABSv1.cOAPI app)
        {
            if (app == null) return;

            if (Visible)
            {
                app.ApplicationStart();
                // Window errors are ignored so they cannot fail the launch.
                try { app.Unhide(); } catch { }
                return;
            }

            // مسیر بازگشت به حالت پنهان
            using (EtabsWindowHider.Start(60000))
            {
                // The hider is disposed as soon as start and Hide return.
                app.ApplicationStart();
                try { app.Hide(); } catch { }
            }
        }
    }
}
