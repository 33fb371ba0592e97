using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// Следующий свободный номер секции среди дочерних узлов: "00", "01", ...
        /// </summary>
        public static string QueryNextSectionIndex(MetaTextLine node)
        {
            // The result is one above the largest numeric key, and keys that are not numeric are
            // ignored. For example, "00" and "03" give "04", and no numeric keys give "00". Past
            // 99, D2 gives three digits.
            int next = 0;
            foreach (var child in node.Nodes)
            {
                int index;
                if (int.TryParse(child.Key, out index) && index >= next) next = index + 1;
            }
            return next.ToString("D2");
        }

        /// <summary>
        /// Changes Key and KeyValue of the whole subtree in place.
        /// </summary>
        public static void UpdateProcedureBody(MetaTextLine body, Dictionary<string, string> args)
        {
            body.Key = UpdateValue(body.Key, args);
            body.KeyValue = UpdateValue(body.KeyValue, args);
            foreach (var node in body.Nodes) UpdateProcedureBody(node, args);
        }

        public static string Replace(string s, string what, string with)
        {
            return UpdateValue(s, new Dictionary<string, string> { { what, with } });
        }

        /// <summary>
        /// Заменяет имена целиком (не части идентификаторов), более длинные имена - первыми.
        /// </summary>
        public static string UpdateValue(string s, Dictionary<string, string> map)
        {
            // Matching is ordinal and case-sensitive, and empty keys are skipped. Replaced text is
            // not scanned again, so one replacement cannot feed into another.
            if (string.IsNullOrEmpty(s) || map.Count == 0) return s;
            var names = map.Keys.Where(k => !string.IsNullOrEmpty(k)).OrderByDescending(k => k.Length).ToList();
            var result = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                // Longer names come first, so with "a" and "ab" mapped, "ab" matches as one name.
                var name = names.FirstOrDefault(n => IsWholeName(s, i, n));
                if (name == null)
                {
                    result.Append(s[i++]);
                    continue;
                }
                result.Append(map[name]);
                i += name.Length;
            }
            return result.ToString();
        }

        private static bool IsWholeName(string s, int at, string name)
        {
            if (string.CompareOrdinal(s, at, name, 0, name.Length) != 0) return false;
            // Boundaries are checked only where the name itself starts or ends with an identifier
            // character. So "a" is not replaced inside "ab" but is in "a+b", while "<x>" matches
            // anywhere.
            if (IsIdentifierChar(name[0]) && at > 0 && IsIdentifierChar(s[at - 1])) return false;
            int end = at + name.Length;
            return !(IsIdentifierChar(name[name.Length - 1]) && end < s.Length && IsIdentifierChar(s[end]));
        }

        private static bool IsIdentifierChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        public static string MakeVariableName(string name)
        {
            // Names already in angle brackets, or starting with ? or $, stay as they are; "x"
            // becomes "<x>".
            if (name.StartsWith("<") && name.EndsWith(">")) return name;
            if (name.StartsWith("?") || name.StartsWith("$")) return name;
            return "<" + name + ">";
        }
    }
}
