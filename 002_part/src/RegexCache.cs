using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Meta
{
    public static class RegexCache
    {
        private static readonly Dictionary<string, Regex> FExpressions = new Dictionary<string,Regex>();

        public static Regex QueryExpression(string expr)
        {
            Regex ret;
            if (!FExpressions.TryGetValue(expr, out ret))
            {
                ret = new Regex(expr);
                FExpressions.Add(expr, ret);
            }

            return ret;
        }

        public static bool Match(string expr, string data)
        {
            var r = QueryExpression(expr);
            return r.IsMatch(data);
        }
    }
}
