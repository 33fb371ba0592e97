/*
 * Pairs a severity with message text, reported together as one diagnostic.
 */
namespace Zalnovel.Meta {
  public class Inspection {
    public Severity Severity { get; set; }
    public string Error { get; set; }
  }
}
