/*
 * Shorthand reporting helpers over a logging stream. They cover an error on every child of a line,
 * an error when a line's value is blank, and plain warnings and errors that carry no location.
 */
using System;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model {

  public static class LoggingStreamExtensions {
    /// <summary>
    /// With a factory, each child gets its own quick fix created from that child. Without one, the
    /// messages carry no quick fix.
    /// </summary>
    public static void RegisterErrorOnAllChildren(this IMetaTextLoggingStream reporter, MetaTextLine l, MetaTextSelectionMode mode, string error, IQuickFixActionFactory action = null) {
      if (action == null) {
        foreach (var node in l.Nodes)
          reporter.RegisterMessage(Severity.Error, mode, node, error);
      }
      else {
        foreach (var node in l.Nodes)
          reporter.RegisterMessage(Severity.Error, mode, node, error, action.Create(node));
      }
    }

    public static void RegisterErrorIfKeyValueEmpty(this IMetaTextLoggingStream reporter, MetaTextLine l, string error, IQuickFixAction action = null) {
      // Whitespace-only values count as empty. KeyValue must be non-null, because Trim runs before
      // the check.
      if (string.IsNullOrEmpty(l.KeyValue.Trim()))
        reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, l, error, action);
    }

    public static void RegisterWarning(this IMetaTextLoggingStream obj, string message) {
      obj.RegisterMessage(Severity.Warning, message);
    }

    public static void RegisterError(this IMetaTextLoggingStream obj, string message) {
      obj.RegisterMessage(Severity.Error, message);
    }
  }
}
