/*
 * Rewrites a one-line "Answer : Message" into a Send aimed at "?activator.SourceId", adding the
 * message name as a child node. Fire returns false and leaves the line unchanged when the message
 * is empty, "*" or starts with "->".
 */
using System;
using Zalnovel.Model;
using Zalnovel.Ai;

namespace Zalnovel.Tools.HCL
{
  class AnswerShortTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Answer : <sm-variable(Message)>");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      string msg = match.QueryPropertyValue("Message");
      if (string.IsNullOrEmpty(msg)) return false;
      if (msg == "*" || msg.StartsWith("->")) return false; // transform only message names

      root.Key = "Send";
      root.KeyValue = "?activator.SourceId";
      MetaTextLine msgNode = root.AddNode(msg);
      // A message node left without a value gets "1" as its value.
      if (string.IsNullOrEmpty(msgNode.KeyValue)) {
        msgNode.KeyValue = "1";
      }

      return true;
    }
  }
}
