/*
 * Named entity that adds a description and a value of type T.
 */
namespace Zalnovel.Model {
  public class Item<T> : Entity {
    public string Description { get; set; }
    public T Value { get; set; }
  }
}
