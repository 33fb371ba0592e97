/*
 * Writes diagnostics to standard output, one line per message, prefixed with the current FileName
 * and a severity label. Markers and regions are accepted and dropped. The three RegisterMessage
 * overloads differ only in the location they print: none, the given line, or the node's Index.
 * Instance hands out one shared object. FileName should be set before reporting, because a null
 * name concatenates as an empty prefix.
 */
using System;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Diagnostics {
  public class ConsoleLoggingStream : IMetaTextLoggingStream {
    private static readonly ConsoleLoggingStream FReporter = new ConsoleLoggingStream();

    public void RegisterMarker(int line, string message) {
    }

    /// <summary>
    /// Regular and Debug print nothing, Fatal gets the same "error" label as Error, and Suggestion
    /// prints as "style". Quick-fix actions are never used.
    /// </summary>
    public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix) {
      switch (s) {
        case Severity.Regular:
          break;
        case Severity.Warning:
          Console.WriteLine(FileName + ": warning " + error);
          break;
        case Severity.Error:
          Console.WriteLine(FileName + ": error " + error);
          break;
        case Severity.Fatal:
          Console.WriteLine(FileName + ": error " + error);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          Console.WriteLine(FileName + ": style " + error);
          break;
      }
    }

    public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix) {
      switch (s) {
        case Severity.Regular:
          break;
        case Severity.Warning:
          Console.WriteLine(FileName + " (" + line + "): warning " + error);
          break;
        case Severity.Error:
          Console.WriteLine(FileName + " (" + line + "): error " + error);
          break;
        case Severity.Fatal:
          Console.WriteLine(FileName + " (" + line + "): error " + error);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          Console.WriteLine(FileName + " (" + line + "): style " + error);
          break;
      }
    }

    /// <summary>
    /// The location is read from node.Index, so node must be non-null for every severity that
    /// prints.
    /// </summary>
    public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix) {
      switch (s) {
        case Severity.Regular:
          break;
        case Severity.Warning:
          Console.WriteLine(FileName + " (" + node.Index + "): warning " + message);
          break;
        case Severity.Error:
          Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
          break;
        case Severity.Fatal:
          Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
          break;
        case Severity.Debug:
          break;
        case Severity.Suggestion:
          Console.WriteLine(FileName + " (" + node.Index + "): style " + message);
          break;
      }
    }

    public void RegisterRegion(int line, string message) {
    }

    public static ConsoleLoggingStream Instance {
      get { return FReporter; }
    }

    public string FileName { get; set; }

    public string Source { get; set; }
  }
}
