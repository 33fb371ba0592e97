/*
 * Structural rewrite rule that matches a Raise line carrying an event value and moves that value
 * into a child node.
 */
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
    internal class RaiseEventTransform : StructureTransformationRule
    {
        public override MetaTextLine GetPattern()
        {
            return new MetaTextLine(0, "Raise : ?event");
        }

        /// <summary>
        /// Clears the matched line's value, adds the ?event child, and returns true to report the
        /// rewrite.
        /// </summary>
        public override bool Fire(MetaTextLine root, StructuralMatchResult match)
        {
            root.KeyValue = "";
            root.AddChildren("?event", "");
            return true;
        }
    }
}
