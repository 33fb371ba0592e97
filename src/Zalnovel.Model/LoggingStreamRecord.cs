/*
 * Plain records, each capturing one logged call together with the file name current at that
 * moment, so that a buffering stream can replay them later. There is one shape per kind of call:
 * node-based messages, markers and regions, messages with a line and column range, and messages
 * with no location.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model {
  internal class LoggingStreamMetaTextRecord {
    /// <summary>
    /// Stores the quick-fix array reference itself, so later changes to that array are visible
    /// through QuickFix.
    /// </summary>
    public LoggingStreamMetaTextRecord(string fname, Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix) {
      FileName   = fname;
      Severity = s;
      Mode     = mode;
      Node     = node;
      Message  = message;
      QuickFix = quickFix;
    }

    public Severity Severity { get; set; }
    public MetaTextSelectionMode Mode { get; set; }
    public MetaTextLine Node { get; set; }
    public string Message { get; set; }
    public IQuickFixAction[] QuickFix { get; set; }
    public string FileName { get; set; }
  }

  /// <summary>
  /// Shared by markers and regions. The list that holds a record is what tells the two apart.
  /// </summary>
  internal class MarkerRecord {
    public MarkerRecord(string fname, int l, string m) {
      Line     = l;
      Message  = m;
      FileName = fname;
    }

    public int Line { get; set; }
    public string Message { get; set; }
    public string FileName { get; set; }
  }

  internal class LoggingStreamRecord {
    /// <summary>
    /// Parameters come in the order line, start, stop, matching the line-based RegisterMessage
    /// overload.
    /// </summary>
    public LoggingStreamRecord(string fname, Severity s, int line, int start, int stop, string message, params IQuickFixAction[] quickFix) {
      FileName = fname;
      Severity = s;
      Start    = start;
      Stop     = stop;
      Line     = line;
      Message  = message;
      QuickFix = quickFix;
    }

    public Severity Severity { get; set; }
    public int Line { get; set; }
    public int Start { get; set; }
    public int Stop { get; set; }
    public string Message { get; set; }
    public IQuickFixAction[] QuickFix { get; set; }
    public string FileName { get; set; }
  }

  internal class LoggingStreamGlobalRecord {
    public LoggingStreamGlobalRecord(string fname, Severity s, string message, params IQuickFixAction[] quickFix) {
      FileName = fname;
      Severity = s;
      Message  = message;
      QuickFix = quickFix;
    }

    public Severity Severity { get; set; }
    public string Message { get; set; }
    public IQuickFixAction[] QuickFix { get; set; }
    public string FileName { get; set; }
  }
}
