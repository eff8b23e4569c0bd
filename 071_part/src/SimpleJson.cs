/*
 * Turns JSON text into plain .NET objects. Objects become case-insensitive Dictionary<string,
 * object>, arrays become List<object>, strings become string, true and false become bool, numbers
 * become double, and null stays null. Parsing is a single recursive descent over one index passed
 * by ref, so each helper starts at its token's first character and leaves the index just past what
 * it consumed. The reader is lenient: on malformed input it stops, skips or substitutes a default
 * rather than throwing. Any text after the first complete value is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public static class SimpleJson
{
    public static object Parse(string json)
    {
        // Null, empty or all-whitespace input returns null, the same result a literal null gives.
        if (String.IsNullOrWhiteSpace(json)) return null;
        int i = 0;
        return ParseValue(json, ref i);
    }

    static void SkipWs(string s, ref int i)
    {
        while (i < s.Length && Char.IsWhiteSpace(s[i])) i++;
    }

    static object ParseValue(string s, ref int i)
    {
        SkipWs(s, ref i);
        if (i >= s.Length) return null;
        char c = s[i];
        if (c == '{') return ParseObject(s, ref i);
        if (c == '[') return ParseArray(s, ref i);
        if (c == '"') return ParseString(s, ref i);
        if (c == 't' || c == 'f') return ParseBool(s, ref i);
        // Four characters are skipped without checking that they spell null.
        if (c == 'n') { i += 4; return null; }
        // Any other character goes to the number reader. If that character cannot start a number,
        // nothing is consumed and 0 comes back, and the enclosing object or array loop then stops
        // at that character.
        return ParseNumber(s, ref i);
    }

    static Dictionary<string, object> ParseObject(string s, ref int i)
    {
        // Keys compare case-insensitively, so "Name" and "name" share one entry. With duplicate
        // keys, the later value overwrites the earlier one.
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        i++; // {
        SkipWs(s, ref i);
        if (i < s.Length && s[i] == '}') { i++; return d; }
        while (i < s.Length)
        {
            SkipWs(s, ref i);
            string key = ParseString(s, ref i);
            SkipWs(s, ref i);
            // A missing colon is tolerated, and the value is read from wherever the index stands.
            if (i < s.Length && s[i] == ':') i++;
            object val = ParseValue(s, ref i);
            if (key != null) d[key] = val;
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ',') { i++; continue; }
            if (i < s.Length && s[i] == '}') { i++; break; }
            // Anything other than a comma or closing brace ends the object, which is returned with
            // what was read so far.
            break;
        }
        return d;
    }

    static List<object> ParseArray(string s, ref int i)
    {
        var l = new List<object>();
        i++; // [
        SkipWs(s, ref i);
        if (i < s.Length && s[i] == ']') { i++; return l; }
        while (i < s.Length)
        {
            l.Add(ParseValue(s, ref i));
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ',') { i++; continue; }
            if (i < s.Length && s[i] == ']') { i++; break; }
            break;
        }
        return l;
    }

    static string ParseString(string s, ref int i)
    {
        // A key or value that does not start with a quote yields an empty string without moving
        // the index.
        if (i >= s.Length || s[i] != '"') return "";
        i++;
        var sb = new StringBuilder();
        while (i < s.Length)
        {
            char c = s[i++];
            if (c == '"') break;
            if (c == '\\' && i < s.Length)
            {
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        if (i + 4 <= s.Length)
                        {
                            int code;
                            // Invalid hex appends nothing, but the four characters are still
                            // skipped.
                            if (Int32.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                sb.Append((char)code);
                            i += 4;
                        }
                        else sb.Append(e);
                        break;
                    // Other escapes keep only the escaped character, so \" gives a quote, \\ a
                    // backslash and \b a plain b.
                    default: sb.Append(e); break;
                }
            }
            else sb.Append(c);
        }
        // An unterminated string runs to the end of the input and returns everything collected.
        return sb.ToString();
    }

    static object ParseBool(string s, ref int i)
    {
        // Matching ignores case. A word that is neither true nor false costs one character and
        // reads as false.
        if (s.Substring(i).StartsWith("true", StringComparison.OrdinalIgnoreCase)) { i += 4; return true; }
        if (s.Substring(i).StartsWith("false", StringComparison.OrdinalIgnoreCase)) { i += 5; return false; }
        i++;
        return false;
    }

    static double ParseNumber(string s, ref int i)
    {
        // The scan takes a run of digits, signs, dots and exponent letters. For example, "-1.5e3,"
        // stops at the comma and yields -1500. An unparsable run such as "1-2" leaves v at 0, and
        // integers also come back as double.
        int start = i;
        while (i < s.Length && (Char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
        double v = 0;
        Double.TryParse(s.Substring(start, i - start), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        return v;
    }
}
