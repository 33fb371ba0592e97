/*
 * Passed with a node to a logger, naming either its key or its value.
 */
namespace Zalnovel.Meta {
  public enum MetaTextSelectionMode {
    Key,
    Value
  }
}
