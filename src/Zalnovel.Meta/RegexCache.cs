/*
 * Builds each distinct pattern string into a Regex once and reuses it on later calls with
 * identical text. Entries are never removed, so the cache grows with every new pattern.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Meta {

  public static class RegexCache {

    private static readonly Dictionary<string, Regex> FExpressions = new Dictionary<string, Regex>();

    public static Regex QueryExpression(string expr) {
      Regex regex;
      if (!FExpressions.TryGetValue(expr, out regex)) {
        regex = new Regex(expr);
        FExpressions.Add(expr, regex);
      }

      return regex;
    }

    public static bool Match(string expr, string data) {
      var regex = QueryExpression(expr);
      return regex.IsMatch(data);
    }

  }
}
