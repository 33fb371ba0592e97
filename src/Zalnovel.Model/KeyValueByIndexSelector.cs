/*
 * Works like the key-name selector, but returns the indexed child's KeyValue converted to the
 * requested type.
 */
using System;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  public class KeyValueByIndexSelector : IMetaTextSelector {
    public KeyValueByIndexSelector(int index, Inspection ismandatory) {
      Index      = index;
      IsMandatory = ismandatory;
    }

    public KeyValueByIndexSelector(int index) {
      Index = index;
    }

    /// <summary>
    /// t goes to MetaTextTypeConverter. When Index is past the last child, the inspection, if one
    /// is set, is reported against root in Key mode, and null is returned.
    /// </summary>
    public object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter) {
      if (Index < root.Nodes.Count) {
        return MetaTextTypeConverter.Convert(t, root.Nodes[Index].KeyValue);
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
