/*
 * Marks a property that MetaTextParser.Load fills through the given selector instead of by key
 * lookup.
 */
using System;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  [AttributeUsage(AttributeTargets.Property)]
  public class MetaTextSelectAttribute : Attribute {
    public MetaTextSelectAttribute(IMetaTextSelector selector) {
      Selector = selector;
    }

    public IMetaTextSelector Selector { get; private set; }
  }
}
