/*
 * Select attribute built with a null selector instead of a real one.
 */
namespace Zalnovel.Model {
  public class MetaTextIgnoreAttribute : MetaTextSelectAttribute {
    public MetaTextIgnoreAttribute() : base(null) {}
  }
}
