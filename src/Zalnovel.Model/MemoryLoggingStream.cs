/*
 * Buffers every diagnostic in memory instead of printing it, with one list per kind of call, and
 * Upload later replays them into another stream. Each record captures FileName at registration
 * time, so one buffer can collect messages from several files. Clear empties all five lists.
 * LastChangeTime and ValidationRequired are only stored here.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model {
  public class MemoryLoggingStream : IMetaTextLoggingStream {
    private readonly List<LoggingStreamMetaTextRecord> FMetaTextRecords = new List<LoggingStreamMetaTextRecord>();
    private readonly List<LoggingStreamRecord> FRecords = new List<LoggingStreamRecord>();
    private readonly List<MarkerRecord> FMarkers = new List<MarkerRecord>();
    private readonly List<MarkerRecord> FRegions = new List<MarkerRecord>();
    private readonly List<LoggingStreamGlobalRecord> FGlobalRecords = new List<LoggingStreamGlobalRecord>();

    public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix) {
      FMetaTextRecords.Add(new LoggingStreamMetaTextRecord(FileName, s, mode, node, message, quickFix));
    }

    public void RegisterMessage(Severity s, int line, int start, int stop, string message, params IQuickFixAction[] quickFix) {
      FRecords.Add(new LoggingStreamRecord(FileName, s, line, start, stop, message, quickFix));
    }

    /// <summary>
    /// Messages without a location go to their own list and are replayed last.
    /// </summary>
    public void RegisterMessage(Severity s, string message, params IQuickFixAction[] quickFix) {
      FGlobalRecords.Add(new LoggingStreamGlobalRecord(FileName, s, message, quickFix));
    }

    public void RegisterMarker(int line, string message) {
      FMarkers.Add(new MarkerRecord(FileName, line, message));
    }

    public void RegisterRegion(int line, string message) {
      FRegions.Add(new MarkerRecord(FileName, line, message));
    }

    public string FileName { get; set; }
    public DateTime LastChangeTime { get; set; }
    public bool ValidationRequired { get; set; }

    /// <summary>
    /// Replay runs kind by kind, not in the original interleaved order: node messages, line
    /// messages, markers, regions, then global messages. The target's FileName is set before each
    /// record, and afterwards it keeps the last record's name.
    /// </summary>
    public void Upload(IMetaTextLoggingStream stream) {
      foreach (var r in FMetaTextRecords) {
        stream.FileName = r.FileName;
        stream.RegisterMessage(r.Severity, r.Mode, r.Node, r.Message, r.QuickFix);
      }

      foreach (var r in FRecords) {
        stream.FileName = r.FileName;
        stream.RegisterMessage(r.Severity, r.Line, r.Start, r.Stop, r.Message, r.QuickFix);
      }

      foreach (var r in FMarkers) {
        stream.FileName = r.FileName;
        stream.RegisterMarker(r.Line, r.Message);
      }

      foreach (var r in FRegions) {
        stream.FileName = r.FileName;
        stream.RegisterRegion(r.Line, r.Message);
      }

      foreach (var r in FGlobalRecords) {
        stream.FileName = r.FileName;
        stream.RegisterMessage(r.Severity, r.Message, r.QuickFix);
      }
    }

    /// <summary>
    /// Removes only the buffered records; FileName and the two flags keep their values.
    /// </summary>
    public void Clear() {
      FMetaTextRecords.Clear();
      FRecords.Clear();
      FMarkers.Clear();
      FRegions.Clear();
      FGlobalRecords.Clear();
    }
  }
}
