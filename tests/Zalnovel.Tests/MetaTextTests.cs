/*
 * Checks the metatext parser and tree. It tests a parse, serialize and reparse round trip over
 * mixed line endings, tab and space indents, blank lines, and values that contain colons. It also
 * tests that setting Value reparses the line, and that Clone makes a deep copy with correct parent
 * links.
 */
using System.IO;
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tests
{
    public class MetaTextTests
    {
        [Fact]
        public void ParseSerializeParseKeepsTheTree()
        {
            var dir = Programs.TempDir();
            var file = Path.Combine(dir, "a.utx");
            // The input mixes CRLF and LF, has a blank line inside a nested block, and indents the
            // last block with spaces. A key ends at its first colon and the rest is the value,
            // colons included, as the "3:Send X" and Key lines show.
            Programs.Write(file, "<root>: Kernel/DFS/x\r\nМодуль : Описание\r\n\tAnswer : <sm-variable(Message)>\r\n\r\n\t\tH : 2\r\n\t3:Send X\r\n" +
                "Spaces\n  Call : <Concat: a, b>\n    Key : \"a : b\" : c\n");
            var root = MetaTextParser.ParseFile(file);

            Assert.Equal(new[] { "<root>", "Модуль", "Spaces" }, root.GetChildKeyNames());
            Assert.Equal("Kernel/DFS/x", root.Nodes[0].KeyValue);
            var module = root.QueryNode("Модуль");
            Assert.Equal("Описание", module.KeyValue);
            Assert.Equal(2, module.Index);
            Assert.Equal("<sm-variable(Message)>", module.QueryNode("Answer").KeyValue);
            // The blank line between Answer and H does not break the nesting, so H stays a child
            // of Answer.
            Assert.Equal("2", module.Select("Answer\\H").KeyValue);
            Assert.Equal("Send X", module.QueryNode("3").KeyValue);
            var call = root.Select("Spaces\\Call");
            Assert.Equal("<Concat: a, b>", call.KeyValue);
            Assert.Equal("\"a : b\" : c", call.QueryNode("Key").KeyValue);

            var copy = Path.Combine(dir, "b.utx");
            Programs.Write(copy, root.Serialize("").TrimStart());
            // The serialized text, trimmed at its start, must parse back into a tree equal to the
            // first one, and a clone must serialize the same way.
            Assert.True(MetaTextLine.IsEqual(root, MetaTextParser.ParseFile(copy)));
            Assert.Equal(root.Serialize(""), root.Clone().Serialize(""));
            var log = new RecordingStream();
            // A missing file gives null and exactly one error record.
            Assert.Null(MetaTextParser.ParseFile(Path.Combine(dir, "missing.utx"), log));
            Assert.StartsWith("Error Не удалось прочитать файл", Assert.Single(log.Records));
        }

        [Fact]
        public void ValueReparsesAndKeepsChildrenAndCloneIsDeep()
        {
            var root = new MetaTextLine(0, "Send : ?activator.TargetId");
            root.AddChildren("Msg", 1).AddChildren<string>("Arg", "x");
            // Setting Value parses "Raise" again as a key with an empty value, and the existing
            // children are kept.
            root.Value = "Raise";
            Assert.Equal("Raise", root.Key);
            Assert.Equal("", root.KeyValue);
            Assert.Equal("Msg", root.Nodes[0].Key);

            var clone = root.Clone();
            // Changing the clone's grandchild leaves the original unchanged, and the copied
            // children's Parent links point into the clone.
            clone.Nodes[0].Nodes[0].KeyValue = "y";
            Assert.Equal("x", root.Nodes[0].Nodes[0].KeyValue);
            Assert.Same(clone.Nodes[0], clone.Nodes[0].Nodes[0].Parent);
        }
    }
}
