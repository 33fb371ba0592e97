/*
 * A named entity carrying a goal identifier and a generation number.
 */
namespace Zalnovel.Model {
  public class Descriptor : Entity {
    /*
     * Идентификатор задачи
     */
    public string Goal { get; set; }

    /*
     * Поколение задачи
     */
    public int Generation { get; set; }
  }
}
