/*
 * Recognises and unwraps MetaText value forms by their delimiters: <...> expressions, "..."
 * strings and {...} arrays. Recognition looks only at the first and last characters. The Unwind
 * methods return the input unchanged when the form does not match. Arrays and function arguments
 * go through SplitTopLevel, which ignores commas nested inside brackets or quotes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalnovel.Core
{
    /// <summary>
    /// Формы значений MetaText: выражения &lt;...&gt;, строки "...", массивы {...}.
    /// </summary>
    public static class MetaText
    {
        public static bool IsLambda(string s)
        {
            // A lambda is an expression whose text after '<' is a run with no whitespace, angle
            // bracket or colon, ending in a colon, as in <Send:x>.
            return IsExpression(s) && Regex.IsMatch(s, @"^<[^\s<>:]+:");
        }

        public static bool IsExpression(string s)
        {
            return s != null && s.Length > 1 && s.StartsWith("<") && s.EndsWith(">");
        }

        public static string UnwindExpression(string s)
        {
            return IsExpression(s) ? s.Substring(1, s.Length - 2) : s;
        }

        public static bool IsVariable(string s)
        {
            // Only a single run of word characters and dots counts as a variable, so <a.b> matches
            // but <a b> and <a:b> do not.
            return s != null && Regex.IsMatch(s, @"^<[\w.]+>$");
        }

        public static bool IsString(string s)
        {
            return s != null && s.Length > 1 && s.StartsWith("\"") && s.EndsWith("\"");
        }

        public static string UnwindString(string s)
        {
            return IsString(s) ? s.Substring(1, s.Length - 2) : s;
        }

        public static bool IsArray(string s)
        {
            return s != null && s.Length > 1 && s.StartsWith("{") && s.EndsWith("}");
        }

        public static bool IsByteVector(string s)
        {
            if (!IsArray(s)) return false;
            var items = ParseArray(s);
            // Every item must be 0x or 0X followed by one or two hex digits; an empty array {} is
            // not a byte vector.
            return items.Count > 0 && items.All(i => Regex.IsMatch(i, "^0[xX][0-9A-Fa-f]{1,2}$"));
        }

        public static string ConvertArrayToHexString(string s)
        {
            // Each item loses its two-character prefix and is padded to two uppercase digits, so
            // {0x1, 0xab} becomes 01AB.
            return string.Concat(ParseArray(s).Select(i => i.Substring(2).PadLeft(2, '0').ToUpperInvariant()));
        }

        public static IList<string> ParseArray(string s)
        {
            var body = IsArray(s) ? s.Substring(1, s.Length - 2) : s;
            return SplitTopLevel(body);
        }

        // разбиение по запятым верхнего уровня (вне <>, {}, кавычек)
        internal static IList<string> SplitTopLevel(string s)
        {
            var result = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // A quote toggles quoted mode, and inside quotes every character is skipped. A
                // closing '>' or '}' with nothing open is ignored, so depth never drops below
                // zero.
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '<' || c == '{') depth++;
                else if ((c == '>' || c == '}') && depth > 0) depth--;
                else if (c == ',' && depth == 0)
                {
                    result.Add(s.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            var last = s.Substring(start).Trim();
            // The last piece is kept when it is non-empty or when a comma came before it. An empty
            // input therefore gives an empty list, while "a," gives [a, ""].
            if (last.Length > 0 || result.Count > 0) result.Add(last);
            return result;
        }
    }
}
