/*
 * Attribute form of the key-name selector, built without a mandatory inspection.
 */
namespace Zalnovel.Model {
  public class KeyNameByIndexSelectorAttribute : MetaTextSelectAttribute {
    public KeyNameByIndexSelectorAttribute(int index) : base(new KeyNameByIndexSelector(index)) {}
  }
}
