/*
 * Builds a table of distinct message shapes. RegisterMessage keeps only the argument nodes whose
 * values are constant, reuses an equal stored pattern or appends a new one, and returns its index
 * as the message ID. DumpSegment writes each pattern under a line keyed by that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
  class MessagesSegment
  {
    private List<MetaTextLine> FPatterns = new List<MetaTextLine>();

    public string RegisterMessage(MetaTextLine msg)
    {
      var pattern = MakePattern(msg);
      int i = SelectPattern(pattern);
      // SelectPattern returns Count when nothing matches, so the appended pattern's index equals
      // i; with two stored patterns, a new one gets "2".
      if (i >= FPatterns.Count) FPatterns.Add(pattern);
      return i.ToString();
    }

    private static MetaTextLine MakePattern(MetaTextLine msg)
    {
      var pattern = msg.Clone();
      var remove = new List<MetaTextLine>();
      foreach ( var arg in pattern.Nodes) {
        // Nodes are collected here and removed after the loop, not during enumeration.
        if (!HNextGenerator.IsConstant(arg.KeyValue)) remove.Add(arg);
      }
      pattern.RemoveNodes(remove);
      return pattern;
    }

    private int SelectPattern(MetaTextLine msg)
    {
      int i = 0;
      int n = FPatterns.Count;
      while (i < n) {
        if (MetaTextLine.IsEqual(msg, FPatterns[i])) return i;
        ++i;
      }
      return i;
    }

    public string DumpSegment()
    {
      string msgs = "";
      for (int i = 0; i < FPatterns.Count; ++i) {
        var msg = new MetaTextLine(0, i.ToString());
        msg.AddChildren(FPatterns[i]);
        msgs += msg.Serialize("");
      }
      return msgs;
    }
  }
}
