using System;

namespace Etabs.PluginHost.CA
{
    // The plugin was written against one host and is running under another.
    // Saying which one, by name, lets the plugin be rewritten against the host
    // that is really there.
    internal static class HostMismatch
    {
        public static InvalidOperationException Error(string needed, string actual)
        {
            // Api maps only the exact ETABS name to ctx.Etabs. Every other host, including the
            // placeholder shown for a blank one, maps to ctx.Cad.
            string right = Api(Show(actual));
            return new InvalidOperationException(
                "این پلاگین کد «" + needed + "» دارد، ولی برای «" +
                Show(actual) + "» اجرا می‌شود. " +
                "کد را بازنویسی کن: به‌جای " + Api(needed) + " از " + right + " استفاده کن. " +
                "قرارداد «" + Show(actual) + "» در همین پرامپت آمده و " + right + " از قبل وصل است — " +
                "نه کتابخانهٔ تازه‌ای لازم است، نه اتصال دستی. " +
                "اگر " + right + " را در قرارداد نمی‌بینی، همین را در summary بنویس و کد را دست نزن.");
        }

        // The object a host's plugins reach, in the terms the plugin is generated in.
        private static string Api(string host)
        {
            return host == "ایتبس" ? "ctx.Etabs" : "ctx.Cad";
        }

        private static string Show(string host)
        {
            // A blank host is shown as a placeholder word rather than as empty quotes.
            return string.IsNullOrWhiteSpace(host) ? "نامشخص" : host;
        }
    }

}
