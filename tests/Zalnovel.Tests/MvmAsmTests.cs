/*
 * Tests the bytecode assembler and its optimizer. It runs mvmasm on the example and checks the
 * files it writes, checks the bytes ByteCode.AppendVariant makes for each literal form, and checks
 * single optimizer passes through the Optimize helper. That helper loads a function body,
 * optimizes it and prints its listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Tools.Lisp.Optimizer;

namespace Zalnovel.Tests
{
    public class MvmAsmTests
    {
        [Fact]
        public void AssemblesTheExample()
        {
            var output = Programs.TempDir();
            var example = Path.Combine(Programs.Root, "examples", "mvmasm");
            // The arguments are the output folder, the source and the system definitions. The exit
            // code is not checked; the log is searched for a fatal line.
            Programs.Run("mvmasm", $"\"{output}\" \"{example}/example.hasm\" \"{example}/system.def\"", out var log);
            Assert.DoesNotContain("[FATAL]", log); // each function starts at its address in the table

            // Helper starts at 33, and the code segment is 33 + 21 = 54 bytes long, so Main takes
            // 33 bytes and Helper 21.
            Assert.Equal("Main : 0\nHelper : 33\n", File.ReadAllText(Path.Combine(output, "code.def")));
            var main = File.ReadAllText(Path.Combine(output, "Main.hasm"));
            Assert.StartsWith("function: Main\n0000:\tlds\t\"Hello, world\"\n0001:\tadd\t1\n0002:\ttransmit\t7\n", main);
            Assert.Contains("get2g\t#02", main);
            Assert.Equal(33 + 21, File.ReadAllBytes(Path.Combine(output, "code.segment")).Length);
            Assert.Equal("VMI01", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(output, "code.index")), 0, 5));
            Assert.Equal(new byte[] { 0, 7, 6, 1 }, File.ReadAllBytes(Path.Combine(output, "data.segment"))[..4]);
        }

        /// <summary>
        /// Each value starts with a type byte. Numbers take 4 little-endian bytes, so 0x10 gives
        /// 16, 0, 0, 0. Strings and bracketed names are single bytes ending in 0, and names lose
        /// their brackets. Byte arrays hold raw bytes with no end mark, a list encodes each item in
        /// turn, and True is the single byte 6.
        /// </summary>
        [Theory]
        [InlineData("42", new byte[] { 2, 42, 0, 0, 0 })]
        [InlineData("0x10", new byte[] { 2, 16, 0, 0, 0 })]
        [InlineData("\"Ab\"", new byte[] { 1, 0x41, 0x62, 0 })]
        [InlineData("Я", new byte[] { 1, 0xDF, 0 })]
        [InlineData("{0x0A, 0xFF}", new byte[] { 8, 0x0A, 0xFF })]
        [InlineData("{1, True}", new byte[] { 9, 2, 0, 0, 0, 2, 1, 0, 0, 0, 6 })]
        [InlineData("<Card.Pan>", new byte[] { 10, 0x43, 0x61, 0x72, 0x64, 0x2E, 0x50, 0x61, 0x6E, 0 })]
        public void AppendVariantEncodings(string value, byte[] expected)
        {
            var data = new List<byte>();
            ByteCode.AppendVariant(data, value);
            Assert.Equal(expected, data.ToArray());
        }

        /// <summary>
        /// Adds the function header, drops empty lines, loads from index 0, and strips the printed
        /// header so the expected listings hold only instructions.
        /// </summary>
        static string Optimize(string body)
        {
            var lines = ("function F\n" + body).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var index = 0;
            var function = new Function();
            function.Load(lines, ref index);
            function.Optimize();
            return function.PrettyPrintMicroCode().Replace("function: F\n", "");
        }

        [Theory]
        [InlineData("  jump\tl01\nl01:\n  end", "0000:\tend\n")]                                  // jump to the next instruction
        [InlineData("  lds\t1\n  pop\t$01\n  push\t$01\n  end", "0000:\tlds\t1\n0001:\tend\n")]      // pop/push pair
        [InlineData("  message\t3\n  send\n  end", "0000:\ttransmit\t3\n0001:\tend\n")]
        [InlineData("  lds\t\"A\"\n  get\n  lds\t\"A\"\n  set\n  end", "0000:\targcopy\t\"A\"\n0001:\tend\n")]
        [InlineData("  lds\tTrue\n  njump\tl01\n  lds\t1\nl01:\n  end", "0000:\tlds\t1\n0001:\tend\n")] // never-fired jump
        [InlineData("  push\t$01\n  jump\tl01\n  lds\t1\n  end\nl01:\n  cjump\tl02\n  lds\t2\nl02:\n  end", "0000:\tpush\t$01\n0001:\tjump\t3\n0002:\tlds\t1\n0003:\tend\n0004:\tcjump\t2\n0005:\tlds\t2\n0006:\tend\n")] // a jump to a conditional jump stays unconditional
        [InlineData("  push\t$01\nl01:\n  jump\tl02\nl02:\n  push\t$02\n  njump\tl01\n  end", "0000:\tpush\t$01\n0001:\tpush\t$02\n0002:\tnjump\t-1\n0003:\tend\n")] // a removed backward jump target
        public void OptimizerPasses(string body, string listing)
        {
            // The listing prints relative jump offsets: jump 3 at 0001 lands on 0004, cjump 2 at
            // 0004 lands on 0006, and njump -1 at 0002 lands on 0001.
            Assert.Equal(listing, Optimize(body));
        }
    }
}
