/*
 * One node of a MetaText tree: a "Key : Value" line plus an ordered list of children. Setting
 * Value splits the text at the first top-level colon into Key and KeyValue, and reading Value
 * joins them again. Most methods query or edit direct children only; AddChildren, Insert and
 * AddRange set the child's Parent, while AddChild leaves it alone. A root points Parent at itself,
 * which Clone keeps and Serialize uses to skip the root's own line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnovel.Model {
  /// <summary>
  /// Строка MetaText ("Ключ : Значение") и её поддерево.
  /// </summary>
  public class MetaTextLine {
    private readonly List<MetaTextLine> FNodes = new List<MetaTextLine>();

    public MetaTextLine(int index, string text) {
      Index = index;
      // The text goes through the Value setter, so it is split into Key and KeyValue.
      Value = text;
    }

    public MetaTextLine(string text) : this(0, text) {}

    /// <summary>
    /// Key and value are stored as given, with no separator parsing; a null value becomes empty.
    /// </summary>
    public MetaTextLine(int index, string key, string value) {
      Index    = index;
      Key      = key;
      KeyValue = value;
    }

    public int Index { get; private set; }
    public string Key { get; set; }
    public MetaTextLine Parent { get; set; }
    public List<MetaTextLine> Nodes { get { return FNodes; } }
    public int NodesCount { get { return FNodes.Count; } }

    /// <summary>
    /// The setter turns null into "", and Value uses the empty string to leave out the " : " part.
    /// </summary>
    private string FKeyValue = "";
    public string KeyValue {
      get { return FKeyValue; }
      set { FKeyValue = value ?? ""; }
    }

    public string Value {
      // Gives Key alone when KeyValue is empty, otherwise "Key : KeyValue"; key A with value B
      // reads back as "A : B".
      get { return string.IsNullOrEmpty(KeyValue) ? Key : Key + " : " + KeyValue; }
      set {
        var text  = value ?? "";
        // Text with no separator becomes the whole Key. "Name : <a:b>" splits at its first colon
        // into Name and <a:b>, both trimmed.
        var split = FindSeparator(text);
        if (split < 0) {
          Key      = text.Trim();
          KeyValue = "";
        }
        else {
          Key      = text.Substring(0, split).Trim();
          KeyValue = text.Substring(split + 1).Trim();
        }
      }
    }

    // первый ':' вне <...> и "..."; если '<' не закрыта - просто первый ':'
    private static int FindSeparator(string text) {
      int depth = 0;
      bool quoted = false;
      for (int i = 0; i < text.Length; i++) {
        var c = text[i];
        // A colon inside quotes is skipped, as in "a:b"; a colon inside <...> is skipped through
        // depth.
        if (c == '"') quoted = !quoted;
        else if (quoted) continue;
        else if (c == '<') depth++;
        else if (c == '>' && depth > 0) depth--;
        else if (c == ':' && depth == 0) return i;
      }
      // An open quote also falls back to the first colon. Balanced text with no top-level colon
      // gives -1, which makes the whole line a key.
      return (depth > 0 || quoted) ? text.IndexOf(':') : -1;
    }

    public MetaTextLine QueryNode(string key) {
      // When keys repeat, the first matching direct child wins.
      return FNodes.FirstOrDefault(n => n.Key == key);
    }

    /// <summary>
    /// The path is split on backslashes and each part is looked up among the previous node's
    /// children. "A\B" finds child B of child A, and any missing step gives null.
    /// </summary>
    public MetaTextLine Select(string path) {
      var node = this;
      foreach (var key in path.Split('\\')) {
        node = node.QueryNode(key);
        if (node == null) return null;
      }
      return node;
    }

    public MetaTextLine QueryOrCreateNode(string key) {
      return QueryNode(key) ?? AddNode(key);
    }

    public IList<string> GetChildKeyNames() {
      return FNodes.Select(n => n.Key).ToList();
    }

    public List<MetaTextLine> FilterNodes(Func<MetaTextLine, bool> predicate) {
      return FNodes.Where(predicate).ToList();
    }

    public bool CheckOnTree(Func<MetaTextLine, bool> predicate) {
      // Checks this node first, then each subtree in order, and stops at the first match.
      return predicate(this) || FNodes.Any(n => n.CheckOnTree(predicate));
    }

    public void InvokeOnNodes(Action<MetaTextLine> action) {
      // Loops over a snapshot, so the action may add or remove children of this node during the
      // loop.
      foreach (var node in FNodes.ToList()) action(node);
    }

    public MetaTextLine AddNode(string text) {
      var node = new MetaTextLine(0, text);
      AddChildren(node);
      return node;
    }

    public MetaTextLine AddChildren<T>(string key, T value) {
      // A null value becomes an empty KeyValue and anything else is converted with ToString, so
      // ("Count", 3) adds "Count : 3".
      var node = new MetaTextLine(0, key, value == null ? "" : value.ToString());
      AddChildren(node);
      return node;
    }

    public void AddChildren(MetaTextLine node) {
      // Null is ignored. The node is reparented here but stays in any previous parent's list.
      if (node == null) return;
      node.Parent = this;
      FNodes.Add(node);
    }

    public void AddChild(MetaTextLine node) {
      // Unlike AddChildren, this leaves the node's Parent unchanged.
      FNodes.Add(node);
    }

    public void AddRange(IEnumerable<MetaTextLine> nodes) {
      // The sequence is snapshotted before adding, so enumeration is not disturbed by changes to
      // this node's list.
      foreach (var node in nodes.ToList()) AddChildren(node);
    }

    public void Insert(int index, MetaTextLine node) {
      node.Parent = this;
      FNodes.Insert(index, node);
    }

    public void SetChildren(IEnumerable<MetaTextLine> nodes) {
      // The copy is taken before clearing, so SetChildren(node.Nodes) keeps the current children
      // instead of wiping them.
      var copy = nodes.ToList();
      FNodes.Clear();
      AddRange(copy);
    }

    public void AddOrMergeChildren(MetaTextLine node) {
      // A new key is appended. For an existing key, a non-empty KeyValue overwrites the old one,
      // an empty one keeps it, and the children merge recursively by the same rule.
      var existing = QueryNode(node.Key);
      if (existing == null) {
        AddChildren(node);
        return;
      }
      if (!string.IsNullOrEmpty(node.KeyValue)) existing.KeyValue = node.KeyValue;
      foreach (var child in node.Nodes.ToList()) existing.AddOrMergeChildren(child);
    }

    public bool RemoveNode(MetaTextLine node) {
      // False for null or for a node that is not a direct child; only the first occurrence is
      // removed.
      return node != null && FNodes.Remove(node);
    }

    public void RemoveNode(string key) {
      RemoveNode(QueryNode(key));
    }

    public void RemoveNodes(IEnumerable<MetaTextLine> nodes) {
      foreach (var node in nodes.ToList()) RemoveNode(node);
    }

    public void RemoveNodes(IEnumerable<string> keys) {
      foreach (var key in keys.ToList()) RemoveNode(key);
    }

    public void Clear() {
      FNodes.Clear();
    }

    public MetaTextLine Clone() {
      var copy = new MetaTextLine(Index, Key, KeyValue);
      // A self-parented root stays a root in the copy. Any other top-level clone has a null
      // Parent, and its copied children point to their copied parent.
      if (Parent == this) copy.Parent = copy;
      foreach (var node in FNodes) copy.AddChildren(node.Clone());
      return copy;
    }

    public void RebuildIndex() {
    }

    public string Serialize(string indent) {
      var result = "";
      var childIndent = indent;
      // The root prints nothing and its children start at the given indent. Every other node
      // prints a newline, its indent and Value, and its children get one more tab.
      if (Parent != this) {
        result = Environment.NewLine + indent + Value;
        childIndent = indent + "\t";
      }
      foreach (var node in FNodes) result += node.Serialize(childIndent);
      return result;
    }

    public static bool IsEqual(MetaTextLine a, MetaTextLine b) {
      // Structural comparison: Key, KeyValue and child count, then the children pairwise in order;
      // Index and Parent are ignored. Two nulls are equal.
      if (a == null || b == null) return a == b;
      if (a.Key != b.Key || a.KeyValue != b.KeyValue || a.NodesCount != b.NodesCount) return false;
      for (int i = 0; i < a.NodesCount; i++)
        if (!IsEqual(a.Nodes[i], b.Nodes[i])) return false;
      return true;
    }

    public static bool IsEqual(IList<MetaTextLine> nodes) {
      // Every entry is compared with the first. An empty list gives true without reading nodes[0].
      return nodes.All(n => IsEqual(nodes[0], n));
    }

    public static List<MetaTextLine> FindUniqueNodes(IEnumerable<MetaTextLine> nodes) {
      // Keeps the first node of each structurally equal group, in input order.
      var result = new List<MetaTextLine>();
      foreach (var node in nodes)
        if (!result.Any(r => IsEqual(r, node))) result.Add(node);
      return result;
    }

    public static MetaTextLine FindNodeWithKey(MetaTextLine root, string key) {
      // Pre-order search below root, with root itself not checked, so a match inside the first
      // child wins over a later sibling.
      foreach (var node in root.Nodes) {
        if (node.Key == key) return node;
        var found = FindNodeWithKey(node, key);
        if (found != null) return found;
      }
      return null;
    }

    public static string RemoveComments(string text) {
      bool quoted = false;
      // Cuts at the first // outside double quotes and trims trailing space, so A : "x//y" // note
      // becomes A : "x//y".
      for (int i = 0; i < text.Length - 1; i++) {
        if (text[i] == '"') quoted = !quoted;
        else if (!quoted && text[i] == '/' && text[i + 1] == '/') return text.Substring(0, i).TrimEnd();
      }
      return text;
    }
  }
}
