/*
 * Factory that makes a quick-fix action for one MetaText node.
 */
using Zalnovel.Model;

namespace Zalnovel.Meta {
  public interface IQuickFixActionFactory {
    IQuickFixAction Create(MetaTextLine node);
  }
}
