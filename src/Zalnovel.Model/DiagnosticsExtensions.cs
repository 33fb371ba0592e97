/*
 * Lets an Inspection be reported directly, by unpacking its severity and text into the node-based
 * RegisterMessage overload.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model {
  public static class DiagnosticsExtensions {
    public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Inspection inspection) {
      reporter.RegisterMessage(inspection.Severity, mode, l, inspection.Error);
    }

    /// <summary>
    /// Reports against each direct child of l rather than l itself, always in Key mode. A line with
    /// no children reports nothing.
    /// </summary>
    public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Inspection inspection) {
      foreach (var node in l.Nodes)
        reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, node, inspection.Error);
    }
  }
}
