/*
 * Tests the pcl program and the metadata text loader. The first two facts run the built pcl binary
 * through Programs.Run. They pass a descriptor, an output path, the test-case folder and a stand
 * file name, then check either the written wiki text or the exit code and console messages. The
 * last fact writes a small code page 1251 file and loads it into the nested Document class with
 * MetaTextParser.Load. It checks each property, then replays the messages collected in a
 * MemoryLoggingStream into a RecordingStream to compare them as strings.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tests
{
    public class PclTests
    {
        /// <summary>
        /// Folder holding product.utx and the test cases. It is the test-case folder argument in
        /// the first run and in the first error run.
        /// </summary>
        static readonly string Example = Path.Combine(Programs.Root, "examples", "pcl");

        [Fact]
        public void WritesTheTestProgramme()
        {
            var output = Path.Combine(Programs.TempDir(), "pmi.wiki");
            Assert.Equal(0, Programs.Run("pcl", $"\"{Example}/product.utx\" \"{output}\" \"{Example}\" stand.utx", out _));
            // Carriage returns are stripped so the expected fragments can use bare \n whatever
            // line endings pcl writes.
            var text = Programs.Read(output).Replace("\r", "");

            Assert.StartsWith("====== ПМИ : Терминал (g-12) ======\n", text);
            Assert.Contains("{{section>ulr:productlist:tags:smoke&noeditbtn}}", text);
            Assert.DoesNotContain("T-004", text); // its Tags do not hold the Goal
            Assert.Contains("| **Безопасность**\n", text);
            Assert.Contains("[[ulr:productlist:requirements:PAY-01]]\n", text);
            // Each line of a multi-line cell ends with two backslashes before the newline, keeping
            // the text in one table cell.
            Assert.Contains("| Карта читается чипом.\\\\\nPIN проверяется онлайн.\\\\\n", text);
            // First, then the others, then End
            var first = text.IndexOf("|[[ulr:productlist:testcases:T-001|T-001]]");
            var other = text.IndexOf("|[[ulr:productlist:testcases:T-003|T-003]]");
            var end = text.IndexOf("|[[ulr:productlist:testcases:T-002|T-002]]");
            // IndexOf returns -1 for a missing row, so 0 < first also fails if T-001 is absent;
            // the chained comparisons then fix the order first, other, end.
            Assert.True(0 < first && first < other && other < end);
            Assert.Contains("| Карта: Visa, Оплата Visa\n", text);
            Assert.Contains("**Тесты, не привязанные к требованиям:**\n  * [[ulr:productlist:testcases:T-003]]\n", text);
            Assert.Contains("==== Платежи ====\n{{section>ulr:productlist:testcases:T-001&noeditbtn}}\n==== Безопасность ====\n", text);
            Assert.Contains("|style=\"width:50%;\"| Timeout\n|style=\"width:50%;\"| 30\n", text);
            Assert.EndsWith("=== 6.1.4. Варианты карт ===\nVisa, MasterCard\n", text);
        }

        [Fact]
        public void ErrorExits()
        {
            var dir = Programs.TempDir();
            // Exit code 1: the descriptor path does not exist in the freshly created temp folder.
            Assert.Equal(1, Programs.Run("pcl", $"\"{dir}/none.utx\" \"{dir}/o.wiki\" \"{Example}\" stand.utx", out var output));
            Assert.Contains("[ERROR] Загрузить дескриптор не удалось", output);
            // Exit code 2: the descriptor is real, but the empty temp folder is given as the
            // test-case folder.
            Assert.Equal(2, Programs.Run("pcl", $"\"{Example}/product.utx\" \"{dir}/o.wiki\" \"{dir}\" stand.utx", out output));
            Assert.Contains("[ERROR] Неверный путь к папке с тест-кейсами", output);
        }

        /// <summary>
        /// Target type for the loader. Attributed properties are filled through their selectors,
        /// and the rest match a line key by property name, as the input in the test below shows.
        /// </summary>
        public class Document
        {
            [KeyNameByIndexSelector(0)]
            public string Id { get; set; }

            [KeyValueByIndexSelector(1)]
            public int Count { get; set; }

            /// <summary>
            /// Index 20 is past the end of the test file, so this selector finds nothing and its
            /// inspection reports E1.
            /// </summary>
            [KeyValueByIndex(20)]
            public string Missing { get; set; }

            [MetaTextIgnore]
            public string Name { get; set; }

            public bool Enabled { get; set; }
            public Severity Level { get; set; }
            public ICollection<string> Tags { get; set; }
            public HashSet<string> Items { get; set; }
            public List<string> Empty { get; set; }
            public MetaTextLine Body { get; set; }
        }

        /// <summary>
        /// Ties a KeyValueByIndexSelector to an Inspection with severity Error and message E1,
        /// which the test sees when the indexed line is absent.
        /// </summary>
        public class KeyValueByIndexAttribute : MetaTextSelectAttribute
        {
            public KeyValueByIndexAttribute(int index)
                : base(new KeyValueByIndexSelector(index, new Inspection { Severity = Severity.Error, Error = "E1" })) { }
        }

        [Fact]
        public void LoadFillsPropertiesThroughSelectorsAndNames()
        {
            var file = Path.Combine(Programs.TempDir(), "doc.utx");
            // Tags has an empty middle item and a trailing space, which the load drops and trims.
            // Items gives its values as indented child lines rather than a comma list.
            Programs.Write(file, "T-1 : Тест\nCount : 7\nName : skipped\nEnabled : True\nLevel : Warning\nTags : a, , b \nItems\n\tx\n\ty\nBody : b\n\tChild\n");
            var log = new MemoryLoggingStream();
            var doc = MetaTextParser.Load<Document>(file, log);

            Assert.Equal(("T-1", 7, null, null, true, Severity.Warning), (doc.Id, doc.Count, doc.Missing, doc.Name, doc.Enabled, doc.Level));
            Assert.Equal(new[] { "a", "b" }, doc.Tags);
            Assert.Equal(new[] { "x", "y" }, doc.Items);
            // Empty has no line in the file, yet it is asserted as an empty collection rather than
            // null.
            Assert.Empty(doc.Empty);
            Assert.Equal("Child", doc.Body.Nodes[0].Key);

            var console = new RecordingStream();
            // Upload replays the buffered messages into the recording stream so they can be
            // compared as plain strings.
            log.Upload(console);
            Assert.Equal(new[] { "Error 0 E1" }, console.Records); // the missing mandatory line 20, reported on the root
            // A file that does not exist gives null instead of an exception.
            Assert.Null(MetaTextParser.Load<Document>(file + ".none", log));
        }
    }
}
