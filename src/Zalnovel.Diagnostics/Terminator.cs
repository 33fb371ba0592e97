/*
 * Swallows every diagnostic, since each registration method has an empty body. Passing Instance to
 * code that needs a logging stream silences that code's reporting. FileName is stored but never
 * read here.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Diagnostics {
  public class Terminator : IMetaTextLoggingStream {
    private static readonly IMetaTextLoggingStream FInstance = new Terminator();

    public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix) {
    }

    public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix) {
    }

    public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix) {
    }

    public void RegisterMarker(int line, string message) {
    }

    public void RegisterRegion(int line, string message) {
    }

    public string FileName { get; set; }

    /// <summary>
    /// One shared instance, exposed through the interface type.
    /// </summary>
    public static IMetaTextLoggingStream Instance {
      get { return FInstance; }
    }
  }
}
