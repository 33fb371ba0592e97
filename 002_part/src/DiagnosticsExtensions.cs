using Zalnovel.Meta;

namespace Zalnovel.Model
{
    public static class DiagnosticsExtensions
    {
        public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Inspection inspection)
        {
            reporter.RegisterMessage(inspection.Severity, mode, l, inspection.Error);
        }

        public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Inspection inspection)
        {
            foreach (var p in l.Nodes)
                reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, p, inspection.Error);
        }
    }
}
