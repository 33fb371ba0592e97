/*
 * Reads .utx text into a MetaTextLine tree and can bind that tree onto an object's public
 * properties. ParseFile nests lines by indentation. Load parses a file, then fills each writable
 * property either through its MetaTextSelectAttribute selector or from the root child whose key
 * equals the property name. An unreadable file gives null from ParseFile and default(T) from Load,
 * and an error goes to the logger when one is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Zalnovel.Diagnostics;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Parsing {
  /// <summary>
  /// Разбор файлов MetaText (.utx): дерево строк "Ключ : Значение", вложенность задаётся отступом.
  /// </summary>
  public static class MetaTextParser {
    public static MetaTextLine ParseFile(string path) {
      return ParseFile(path, null);
    }

    public static MetaTextLine ParseFile(string path, IMetaTextLoggingStream logger) {
      string[] lines;
      try {
        // cp1251, UTF-8 опознаётся по BOM
        using (var reader = new StreamReader(path, Encoding.GetEncoding(1251), true))
          lines = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) {
        if (logger != null) logger.RegisterMessage(Severity.Error, "Не удалось прочитать файл: " + e.Message);
        return null;
      }

      var root = new MetaTextLine(0, "", "");
      // The root is its own parent, which MetaTextLine relies on to recognise it; Serialize, for
      // example, skips its line.
      root.Parent = root;
      var stack = new List<KeyValuePair<int, MetaTextLine>>();
      for (int i = 0; i < lines.Length; i++) {
        var text = lines[i].TrimEnd('\r');
        if (text.Trim().Length == 0) continue;

        int indent = 0;
        // A tab counts as four columns and any other leading whitespace as one, so a tab and four
        // spaces indent equally.
        foreach (var c in text.TakeWhile(char.IsWhiteSpace)) indent += c == '\t' ? 4 : 1;

        while (stack.Count > 0 && stack[stack.Count - 1].Key >= indent) stack.RemoveAt(stack.Count - 1);
        // Before this line, every open line indented as much as or more than this one is popped,
        // so the nearest shallower line becomes the parent. Lines at 0, 4, 4 give one parent with
        // two children.
        var parent = stack.Count > 0 ? stack[stack.Count - 1].Value : root;
        // Index is the 1-based line number in the file.
        var node = new MetaTextLine(i + 1, text.Trim());
        parent.AddChildren(node);
        stack.Add(new KeyValuePair<int, MetaTextLine>(indent, node));
      }

      return root;
    }

    public static T Load<T>(string path, IMetaTextLoggingStream logger) where T : new() {
      var root = ParseFile(path, logger);
      if (root == null) return default(T);

      var result = new T();
      foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
        if (!property.CanWrite) continue;
        var type = property.PropertyType;
        // Strings are IEnumerable but are excluded here so they bind as single values.
        var isCollection = type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

        var select = property.GetCustomAttribute<MetaTextSelectAttribute>(true);
        object value = null;
        if (select != null) {
          // The selector gets the whole tree, and the Terminator instance stands in when no logger
          // is given. An attribute with a null selector leaves the property unset.
          if (select.Selector != null) value = select.Selector.Select(type, root, logger ?? Terminator.Instance);
        }
        else {
          // A collection node with children is bound from their keys joined by commas; otherwise
          // its KeyValue is converted, so "Tags : a, b" gives [a, b].
          var node = root.QueryNode(property.Name);
          if (node != null) {
            if (type == typeof(MetaTextLine)) value = node;
            else if (isCollection && node.NodesCount > 0)
              value = MetaTextTypeConverter.Convert(type, string.Join(",", node.GetChildKeyNames()));
            else value = MetaTextTypeConverter.Convert(type, node.KeyValue);
          }
        }

        // A collection still null after binding gets an empty one, while a value set by T's
        // constructor is kept.
        if (value == null && isCollection && property.GetValue(result) == null)
          value = MetaTextTypeConverter.Convert(type, "");
        if (value != null) property.SetValue(result, value);
      }

      return result;
    }
  }
}
