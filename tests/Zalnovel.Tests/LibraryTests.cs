/*
 * Covers the metatext library. It runs utxcheck on the library example, records PatternValidator
 * results through RecordingStream, and tests the buffering MemoryLoggingStream and
 * PhraseConstructor's collocation counts. The checker and validator tests share the example's
 * document.utx and pattern.utx, so the numbers in the expected records follow those files.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Ai;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tests
{
    public class LibraryTests
    {
        static readonly string Example = Path.Combine(Programs.Root, "examples", "library");

        [Fact]
        public void ExampleChecksTheDocumentAndListsCollocations()
        {
            // utxcheck prints each finding as "file (line): severity [code]" and each collocation
            // as "count x phrase". The run still exits with 0 while the document has errors.
            Assert.Equal(0, Programs.Run("utxcheck", $"\"{Example}/document.utx\" \"{Example}/pattern.utx\"", out var output));
            var lines = output.Replace("\r", "").Split('\n');
            Assert.Contains($"{Example}/document.utx (5): error [E0103]", lines);
            Assert.Contains($"{Example}/document.utx (12): warning [W0107]", lines);
            Assert.Contains("3 x card is read", lines);
            Assert.Contains("4 x the card is", lines);
        }

        [Fact]
        public void PatternValidatorRules()
        {
            var log = new RecordingStream();
            var pattern = MetaTextParser.ParseFile(Path.Combine(Example, "pattern.utx")).Nodes[0];
            var document = MetaTextParser.ParseFile(Path.Combine(Example, "document.utx"));
            Assert.True(new PatternValidator().Check(pattern, document, log));
            // Records come in the order they are reported. Markers and regions from the pattern's
            // Marker and Region lines are mixed in with the findings.
            Assert.Equal(new[]
            {
                "Warning 1 [W0101]",   // Value mismatch, reported on the mismatching node
                "Marker 1 title",
                "Error 0 [E0102]",     // a Mandatory node missing
                "Region 2 items",
                "Error 5 [E0103]",     // Collection: ItemName regex
                "Warning 2 [W0104]",   // MinCount
                "Error 9 [E0105]",     // ItemVariations: the variation's structure Denied
                "Error 10 [E0106]",    // no variation matches
                "Warning 12 [W0107]",  // Denied, found by a regex name
                "Error 13 [E0100]",    // Explicit: an unexpected node
            }, log.Records);

            // Warning and QuickFix lines of an Explicit pattern describe its message, not a node
            var warning = new MetaTextLine("D : Explicit");
            warning.AddChildren("Warning", "0200");
            warning.AddChildren("QuickFix", "1");
            warning.AddChildren("Title", "Optional").AddChildren("Name", "Title");
            var warned = new RecordingStream();
            // Check returns true here even though it records four warnings, so warnings alone do
            // not make the check fail.
            Assert.True(new PatternValidator().Check(warning, document, warned));
            Assert.Equal(new[] { "Warning 2 [W0200]", "Warning 6 [W0200]", "Warning 11 [W0200]", "Warning 13 [W0200]" }, warned.Records);

            // An Any pattern accepts the document. A Denied pattern and an unrecognized kind both
            // make Check return false.
            var any = new MetaTextLine("Any : Any");
            Assert.True(new PatternValidator().Check(any, document, log));
            Assert.False(new PatternValidator().Check(new MetaTextLine("X : Denied"), document, log));
            Assert.False(new PatternValidator().Check(new MetaTextLine("X : Unknown"), document, log));
        }

        [Fact]
        public void MemoryLoggingStreamUploadsEveryRecordWithItsFile()
        {
            // Each registration records the FileName in effect when it is made. Upload replays
            // them grouped by kind, not in call order: node messages (children included) first,
            // then range messages, markers, regions, and global errors last.
            var memory = new MemoryLoggingStream { FileName = "a.utx" };
            memory.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, new MetaTextLine(0, "x"), "node");
            memory.RegisterMessage(Severity.Warning, 3, 1, 2, "range");
            memory.RegisterMarker(4, "marker");
            memory.FileName = "b.utx";
            memory.RegisterRegion(5, "region");
            memory.RegisterError("global");
            memory.RegisterErrorOnAllChildren(MetaTextParser.ParseFile(Path.Combine(Example, "document.utx")).Nodes[1], MetaTextSelectionMode.Key, "child");

            var log = new RecordingStream();
            memory.Upload(log);
            Assert.Equal(new[]
            {
                "a.utx:Error 0 node", "b.utx:Error 3 child", "b.utx:Error 4 child", "b.utx:Error 5 child",
                "a.utx:Warning 3:1-2 range", "a.utx:Marker 4 marker", "b.utx:Region 5 region", "b.utx:Error global"
            }, log.Records);
        }

        [Fact]
        public void PhraseConstructorCollocations()
        {
            // Traced: "the card" appears three times across the two texts, and "read the" and
            // "read the card" twice each. The colon does not split off a separate phrase. Phrases
            // seen once, such as "open the", are dropped by Optimize(1).
            var phrases = new PhraseConstructor();
            phrases.AddText("open the card, read the card:");
            phrases.AddText("read the card");
            phrases.Optimize(1);
            Assert.Equal(new[] { "the card:3", "read the:2", "read the card:2" },
                phrases.Collocations.Select(c => c.Text + ":" + c.Count));

            phrases.AddText("read the card");
            phrases.Optimize(1); // counts start again after Optimize
            Assert.Empty(phrases.Collocations);
        }
    }
}
