using System;
using System.Linq;
using Zalnovel.Ai;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;

// utxcheck <document.utx> <pattern.utx> [factor]: checks the document against the pattern and
// prints the collocations that occur more than factor times (default 1) in its lines.
if (args.Length < 2) {
  Console.WriteLine("usage: utxcheck <document.utx> <pattern.utx> [factor]");
  return 2;
}

var document = MetaTextParser.ParseFile(args[0]);
var pattern = MetaTextParser.ParseFile(args[1]);
if (document == null || pattern == null) {
  Console.WriteLine("[ERROR] cannot read " + (document == null ? args[0] : args[1]));
  return 1;
}

var log = new MemoryLoggingStream { FileName = args[0] };
new PatternValidator().Check(pattern.Nodes[0], document, log);
log.Upload(ConsoleLoggingStream.Instance);

var phrases = new PhraseConstructor();
void AddLines(MetaTextLine line) {
  foreach (var node in line.Nodes) {
    phrases.AddText(node.Value);
    AddLines(node);
  }
}
AddLines(document);
phrases.Optimize(args.Length > 2 ? int.Parse(args[2]) : 1);
foreach (var c in phrases.Collocations.OrderByDescending(c => c.Count).ThenBy(c => c.Text, StringComparer.Ordinal))
  Console.WriteLine("{0} x {1}", c.Count, c.Text);
return 0;
