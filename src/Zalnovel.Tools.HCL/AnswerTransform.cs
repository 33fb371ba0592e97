/*
 * Matches an "Answer" block with a Message node and optional Set, Store and Receive sections. Fire
 * always succeeds and only changes the key and value to a Send to "?activator.SourceId", leaving
 * the children in place.
 */
using Zalnovel.Model;
using Zalnovel.Ai;

namespace Zalnovel.Tools.HCL
{
  class AnswerTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      var pattern = new MetaTextLine("Answer");
      pattern.AddChildren("<sm-node(Message)>", "<sm-*>");
      pattern.AddChildren("<sm-optional-section(Set)>", "<sm-*>");
      pattern.AddChildren("<sm-optional-section(Store)>", "<sm-*>");
      pattern.AddChildren("<sm-optional-section(Receive)>", "<sm-*>");
      return pattern;
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.Key = "Send";
      root.KeyValue = "?activator.SourceId";
      return true;
    }
  }
}
