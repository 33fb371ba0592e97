using Zalnovel.Meta;
using System;

namespace Zalnovel.Model
{
    public class KeyNameByIndexSelector : IMetaTextSelector
    {
        public object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            if (Index < root.Nodes.Count)
            {
                return root.Nodes[Index].Key;
            }
            else
            {
                if (IsMandatory != null)
                    reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
                return null;
            }
        }

        public KeyNameByIndexSelector(int index, Inspection ismandatory)
        {
            Index = index;
            IsMandatory = ismandatory;
        }

        public KeyNameByIndexSelector(int index)
        {
            Index = index;
        }

        public int Index { get; set; }

        public Inspection IsMandatory { get; set; }
    }

    public class KeyNameByIndexSelectorAttribute : MetaTextSelectAttribute
    {
        public KeyNameByIndexSelectorAttribute(int index)
            : base(new KeyNameByIndexSelector(index))
        {
        }
    }
}
