/*
 * Anything with a settable string Name.
 */
namespace Zalnovel.Model {
  public interface IEntity {
    string Name { get; set; }
  }
}
