/*
 * Attribute form of the value selector, built with no mandatory inspection.
 */
namespace Zalnovel.Model {
  public class KeyValueByIndexSelectorAttribute : MetaTextSelectAttribute {
    public KeyValueByIndexSelectorAttribute(int index) : base(new KeyValueByIndexSelector(index)) {}
  }
}
