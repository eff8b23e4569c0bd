using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نام فیلد را از کوتیشن خالی می‌کند.
/// </summary>
public static class CsvField
{
    /// <summary>
    /// فضای خالی اطراف نام را پاک و دوتایی‌های ابتدا و انتهای آن را حذف می‌کند.
    /// </summary>
    public static string Clean(string field)
    {
        // Trims, then strips one outer pair of quotes, so ""a"" becomes "a". A null field throws.
        string result = field.Trim();
        if (result.StartsWith("\"") && result.EndsWith("\""))
            result = result.Substring(1, result.Length - 2);
        return result;
    }
}
