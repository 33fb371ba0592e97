/*
 * Severity levels for messages registered on a logging stream.
 */
namespace Zalnovel.Meta {
  public enum Severity {
    Regular,
    Warning,
    Error,
    Fatal,
    Debug,
    Suggestion
  }
}
