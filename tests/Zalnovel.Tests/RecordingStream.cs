/*
 * Collects logging calls as flat strings so tests can compare them with Assert.Equal. Each
 * overload formats its own fields and passes them through Add, which puts FileName and a colon in
 * front when FileName is set.
 */
using System.Collections.Generic;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Tests
{
    /// <summary>
    /// Records every message as "[file:]severity line text".
    /// </summary>
    class RecordingStream : IMetaTextLoggingStream
    {
        public readonly List<string> Records = new List<string>();

        void Add(string text) => Records.Add((string.IsNullOrEmpty(FileName) ? "" : FileName + ":") + text);

        /// <summary>
        /// Only the node's Index is recorded, so a message on the root reads like "Error 0 E1". The
        /// mode and any quick fixes are dropped.
        /// </summary>
        public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix) => Add($"{s} {node.Index} {message}");
        public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix) => Add($"{s} {line}:{start}-{stop} {error}");
        public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix) => Add($"{s} {error}");
        public void RegisterMarker(int line, string message) => Add($"Marker {line} {message}");
        public void RegisterRegion(int line, string message) => Add($"Region {line} {message}");
        public string FileName { get; set; }
    }
}
