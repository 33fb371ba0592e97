/*
 * Builds an object of the requested type from a MetaText tree, reporting problems to a logging
 * stream.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Meta {
  public interface IMetaTextSelector {
    object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter);
  }
}
