namespace Zalnovel.Model {
  public class Descriptor : Entity {
    public string Goal { get; set; }
    public int Generation { get; set; }
  }
}
