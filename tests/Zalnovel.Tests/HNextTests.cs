/*
 * Tests how handlers are turned into bytecode assembly text. One test runs hcl with -hnext on a
 * copied example module and checks the files written to Debug/obj. The other tests build a
 * one-handler tree with the Handler helper and compare the text returned by
 * HNextGenerator.ConvertHandler. Some tests reuse one generator across several handlers and rely
 * on the state it gathers, such as the messages segment or the locals count.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Tools.HCL;

namespace Zalnovel.Tests
{
    public class HNextTests
    {
        [Fact]
        public void ByteCodePathPutsAddressesAndSegmentsBack()
        {
            var module = HclTests.CopyModule();
            Assert.Equal(0, HclTests.Hcl(module, "-hnext", out _));
            var obj = Path.Combine(module, "Debug", "obj");

            var code = MetaTextParser.ParseFile(Path.Combine(obj, "code.def"));
            // code.def lists the converted handlers in this order with the library entry last, and
            // each entry's value is its address.
            Assert.Equal(new[] { "HlrUnitLoad", "OnStart", "OnReply", "Hlr0", "Hlr4", "CrcLib" }, code.GetChildKeyNames());
            var handlers = MetaTextParser.ParseFile(Path.Combine(obj, "handlers.utx")).QueryNode("Gate");
            // After conversion, each handler in handlers.utx has exactly one child, and that
            // child's value must equal the address given for the same name in code.def.
            foreach (var handler in handlers.Nodes)
            {
                Assert.Single(handler.Nodes);
                Assert.Equal(code.QueryNode(handler.Key).KeyValue, handler.QueryNode("0").KeyValue);
            }
            Assert.Equal("5", MetaTextParser.ParseFile(Path.Combine(obj, "Gate.utx")).Select("Gate\\Options\\Registers").KeyValue);

            var segments = MetaTextParser.ParseFile(Path.Combine(obj, "module.utx")).Select("Gate\\Segments");
            Assert.Equal(new[] { "Code", "Data", "Messages" }, segments.GetChildKeyNames());
            // The Code segment's value is "#" followed by the hex of code.segment's bytes, so
            // module.utx and the segment file must stay byte for byte in step.
            Assert.Equal("#" + System.Convert.ToHexString(File.ReadAllBytes(Path.Combine(obj, "code.segment"))), segments.QueryNode("Code").KeyValue);
            Assert.Null(MetaTextParser.ParseFile(Path.Combine(obj, "module.utx")).Select("Gate\\CodeBase"));

            // a core named without its folder: the toolchain's programs are taken from the working folder
            Assert.Equal(0, Programs.Run("hcl", $"-mode m -inputdir \"{module}\" -output \"{module}/bare.pack\" core -hnext", out _, Programs.Bin));
            Assert.True(File.Exists(Path.Combine(obj, "code.segment")));
        }

        /// <summary>
        /// Writes the given text under a "Gate" root into a temporary file, parses it, and returns
        /// the first handler. This lets tests write handler bodies with tabs exactly as a module
        /// file does.
        /// </summary>
        static MetaTextLine Handler(string text)
        {
            var file = Path.Combine(Programs.TempDir(), "h.utx");
            Programs.Write(file, "Gate\n" + text);
            return MetaTextParser.ParseFile(file).Nodes[0].Nodes[0];
        }

        [Fact]
        public void HandlerTypeSelectsTheCodeForm()
        {
            // Both expected listings open by declaring the locals and popping the incoming message
            // into $00. Every extra register the body needs adds one to the "local" count.
            var generator = new HNextGenerator();
            // 1: fast raise, every line sent to Self
            Assert.Equal("function H\n  local\t1\n  pop\t$00\n  push\t#25\n  message\t0\n  send\n  end\n",
                generator.ConvertHandler(Handler("\tH : 1\n\t\tDone : 1\n")));
            // 69: send handler; registers $A, $B become #00, #01
            Assert.Equal("function S\n  local\t1\n  pop\t$00\n  push\t#01\n  message\t1\n  push\t#00\n  lds\tAmount\n  set\n  send\n  end\n",
                generator.ConvertHandler(Handler("\tS : 69\n\t\tSend : $B\n\t\t\tReq : 1\n\t\t\t\tAmount : $A\n")));
        }

        [Fact]
        public void VerifySectionsJumpToTheNextSection()
        {
            // Two Verify sections give three labels, l00 to l02. Each section's njump goes to the
            // label of the section after it, and the last one goes to l02, past the final section.
            var code = new HNextGenerator().ConvertHandler(Handler(
                "\tV : 3\n\t\tVerify\n\t\t\t0 : *\n\t\t\t\tResp\n\t\t\t\t\tCode : 0\n\t\t\t\tRaise\n\t\t\t\t\tOk : 1\n\t\t\t1 : *\n\t\t\t\tResp\n\t\t\t\t\tCode : 1\n\t\t\t\tRaise\n\t\t\t\t\tFail : 1\n"));
            var lines = code.Split('\n').Select(l => l.Trim()).ToList();
            Assert.Equal(new[] { "l00:", "l01:", "l02:" }, lines.Where(l => l.EndsWith(":")));
            Assert.Equal(new[] { "njump\tl01", "njump\tl02" }, lines.Where(l => l.StartsWith("njump")));
            // Each jump comes before its target label, so a failed check skips forward to the next
            // section and never jumps backward.
            Assert.True(lines.IndexOf("njump\tl01") < lines.IndexOf("l01:"));

            // a failed source filter goes on with the next section of another source
            code = new HNextGenerator().ConvertHandler(Handler(
                "\tV : 3\n\t\tVerify\n\t\t\t0 : $A\n\t\t\t\tRaise\n\t\t\t\t\tOk : 1\n\t\t\t1 : $B\n\t\t\t\tRaise\n\t\t\t\t\tFail : 1\n"));
            // With register sources in place of "*", the njump chain is the same: a section whose
            // source does not match falls through to the next section.
            Assert.Equal(new[] { "njump\tl01", "njump\tl02" }, code.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("njump")));
        }

        [Fact]
        public void ArgumentsReadTwiceComeFromTheirRegisters()
        {
            // The expected listing, traced: push $00, lds Data and get load Data, and peek $01
            // keeps a copy in $01. Then length and peek $02 keep the length in $02. The first read
            // pops into #00 ($A). The second read does not evaluate again: push $02 and pop #01
            // store the length to $B. Data[0] starts from the cached $01 and is kept in $03 the
            // same way. This gives four locals, $00 to $03.
            var generator = new HNextGenerator();
            Assert.Equal("function S\n  local\t4\n  pop\t$00\n" +
                "  push\t$00\n  lds\tData\n  get\n  peek\t$01\n  length\n  peek\t$02\n  pop\t#00\n  push\t$02\n  pop\t#01\n" +
                "  push\t$01\n  lds\t0\n  get\n  peek\t$03\n  pop\t#00\n  push\t$03\n  pop\t#01\n  end\n",
                generator.ConvertHandler(Handler("\tS : 69\n\t\tStore\n\t\t\tData.Length : $A\n\t\t\tData.Length : $B\n" +
                    "\t\t\tData[0] : $A\n\t\t\tData[0] : $B\n")));

            // the register of a one-of check is counted in the locals
            var code = generator.ConvertHandler(Handler("\tV : 3\n\t\tVerify\n\t\t\t0 : *\n\t\t\t\tResp\n\t\t\t\t\tCode : <L: 1, 2>\n\t\t\t\tRaise\n\t\t\t\t\tOk : 1\n"));
            // The one-of check takes register $02, after $00 for the message and $01 for the value
            // being checked, so three locals are declared.
            Assert.Contains("  local\t3\n", code);
            Assert.Contains("  pop\t$02\n", code);

            // the register of an index expression is counted in the locals too
            code = generator.ConvertHandler(Handler("\tS : 69\n\t\tSend : <Host>\n\t\t\tReq : 1\n\t\t\t\tLast : $A[Length-1]\n"));
            // The index expression $A[Length-1] keeps its array in $01, so two locals are
            // declared.
            Assert.Contains("  local\t2\n", code);
            Assert.Contains("  peek\t$01\n", code);
        }

        [Fact]
        public void OnlyConstantArgumentsGoToTheMessagesSegment()
        {
            // The same generator converts both handlers, so the messages segment collects across
            // calls. Only the constant Text argument is kept. The register arguments and the
            // Concat expression are left out, and the shared message appears once, under index 0.
            var generator = new HNextGenerator();
            generator.ConvertHandler(Handler("\tS : 69\n\t\tSend : <Host>\n\t\t\tReq : 1\n\t\t\t\tText : \"a\"\n\t\t\t\tAmount : $A\n\t\t\t\tSum : <Concat: a, b>\n"));
            generator.ConvertHandler(Handler("\tT : 69\n\t\tSend : <Host>\n\t\t\tReq : 1\n\t\t\t\tText : \"a\"\n\t\t\t\tAmount : $B\n"));
            Assert.Equal("\n0\n\tReq : 1\n\t\tText : \"a\"", generator.GetMessagesSegment().Replace("\r", ""));
        }
    }
}
