/*
 * Converts a MetaText string to a property type: string, int, bool, enum, or a string set or list.
 * Any other type throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnovel.Meta {
  public static class MetaTextTypeConverter {
    public static object Convert(Type t, string value) {
      if (t == typeof(string)) return value;
      if (t == typeof(int)) return int.Parse(value);
      if (t == typeof(bool)) return bool.Parse(value);
      if (t.IsEnum) return Enum.Parse(t, value);
      if (t.IsAssignableFrom(typeof(HashSet<string>))) return new HashSet<string>(Split(value));
      if (t.IsAssignableFrom(typeof(List<string>))) return Split(value);
      throw new NotSupportedException(t.FullName);
    }

    private static List<string> Split(string value) {
      // Items are trimmed and empty ones dropped, so " a, ,b " gives [a, b] and an empty string
      // gives an empty collection.
      return value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }
  }
}
