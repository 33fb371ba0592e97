/*
 * Base model type that holds only a name, which the other model types inherit.
 */
namespace Zalnovel.Model {
  public class Entity : IEntity {
    public string Name { get; set; }
  }
}
