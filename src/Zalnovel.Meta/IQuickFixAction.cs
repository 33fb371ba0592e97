/*
 * Marker interface with no members for quick fixes passed with logged messages.
 */
namespace Zalnovel.Meta {
  public interface IQuickFixAction {
  }
}
