namespace ETABS.Models
{
    /// <summary>متن گزارش‌ها: فارسی زبانِ مبدأ است، پس متن همان‌طور برمی‌گردد و فقط قالب‌بندی می‌شود.</summary>
    public static class Loc
    {
        public static string T(string text) { return text ?? ""; }

        public static string T(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? T(format) : string.Format(format ?? "", args);
        }
    }
}
