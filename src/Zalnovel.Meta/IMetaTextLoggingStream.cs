/*
 * Sink for diagnostics on a MetaText file: messages at a Severity, located by node, by line and
 * column range, or not located, each with optional quick fixes, plus line markers and regions.
 */
using Zalnovel.Model;

namespace Zalnovel.Meta {
  public interface IMetaTextLoggingStream {
    void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix);
    void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix);
    void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix);
    void RegisterMarker(int line, string message);
    void RegisterRegion(int line, string message);
    string FileName { get; set; }
  }
}
