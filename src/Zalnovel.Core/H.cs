/*
 * Static helpers that classify and rewrite HCL-style string values taken from MetaText nodes.
 * Keyword checks use one fixed set. FindActivatorNodesInSection returns every child of a section
 * whose key is not in that set, and FindActivatorsInSection returns their keys. Variable and
 * register tests match patterns on the raw string. MakeGlobalVariableName and ParseFunctionCall
 * rely on MetaText's expression helpers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalnovel.Model;

namespace Zalnovel.Core
{
    /// <summary>
    /// Вспомогательные правила языка HCL.
    /// </summary>
    public static class H
    {
        public static class Registers
        {
            public const string Self = "$Z";
        }

        public class FunctionCall
        {
            public string Function { get; set; }
            public IList<string> Arguments { get; set; }
        }

        private static readonly HashSet<string> FKeywords = new HashSet<string>
        {
            "Verify", "Receive", "Send", "Raise", "Set", "Store", "Default", "Continue", "SetTo",
            "Answer", "Try", "Except", "Invoke", "Await", "Select", "On"
        };

        public static bool IsKeyword(this string s)
        {
            return FKeywords.Contains(s);
        }

        public static bool IsLocalVariable(this string s)
        {
            // True for any name starting with '?' except those starting with ?activator or ?event,
            // so ?count is local but ?eventId is not.
            return s.StartsWith("?") && !s.StartsWith("?activator") && !s.StartsWith("?event");
        }

        public static List<string> FindActivatorsInSection(this MetaTextLine section)
        {
            return FindActivatorNodesInSection(section).Select(n => n.Key).ToList();
        }

        public static List<MetaTextLine> FindActivatorNodesInSection(MetaTextLine section)
        {
            // Only direct children are returned, in their original order.
            return section.Nodes.Where(n => !n.Key.IsKeyword()).ToList();
        }

        public static bool IsRegister(string s)
        {
            // A register is '$' followed by exactly one uppercase ASCII letter, as in $Z; $ZZ and
            // $z do not match.
            return s != null && Regex.IsMatch(s, "^\\$[A-Z]$");
        }

        public static bool IsIndexAccessExpression(string s)
        {
            // Matches a base with no brackets, angle brackets or quotes, followed by a bracketed
            // index at the very end: table[i+1] matches, <x>[0] does not.
            return s != null && Regex.IsMatch(s, @"^[^\[\]<>""]+\[.+\]$");
        }

        public static bool IsInterpolatedString(string s)
        {
            return s != null && s.Length > 2 && s.StartsWith("$\"") && s.EndsWith("\"");
        }

        public static string MakeGlobalVariableName(string s)
        {
            // Expressions, names starting with '?' and registers pass through unchanged; any other
            // name is wrapped, so Count becomes <Count>.
            if (MetaText.IsExpression(s) || s.StartsWith("?") || IsRegister(s)) return s;
            return "<" + s + ">";
        }

        public static FunctionCall ParseFunctionCall(string s)
        {
            // Anything that is not lambda-shaped gives null. For <Send: a, <b>> the body splits at
            // its first colon into Function Send and Arguments [a, <b>], because the top-level
            // split keeps the nested <b> whole.
            if (!MetaText.IsLambda(s)) return null;
            var body = MetaText.UnwindExpression(s);
            var colon = body.IndexOf(':');
            return new FunctionCall
            {
                Function = body.Substring(0, colon).Trim(),
                Arguments = MetaText.SplitTopLevel(body.Substring(colon + 1))
            };
        }
    }
}
