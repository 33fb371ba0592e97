/*
 * Returns the key of the child node at a fixed position under a line. When that child is missing,
 * it reports the optional inspection instead.
 */
using System;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  public class KeyNameByIndexSelector : IMetaTextSelector {
    public KeyNameByIndexSelector(int index, Inspection ismandatory) {
      Index      = index;
      IsMandatory = ismandatory;
    }

    public KeyNameByIndexSelector(int index) {
      Index = index;
    }

    /// <summary>
    /// t plays no part here. With Index 2 and three children, it returns the third child's key;
    /// with two children, it returns null.
    /// </summary>
    public object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter) {
      if (Index < root.Nodes.Count) {
        return root.Nodes[Index].Key;
      }
      else {
        if (IsMandatory != null) {
          reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
        }

        return null;
      }
    }

    public int Index { get; set; }
    public Inspection IsMandatory { get; set; }
  }
}
