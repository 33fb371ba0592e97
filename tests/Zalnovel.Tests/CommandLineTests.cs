/*
 * Checks how the parser maps command-line tokens onto an attributed argument class, and how the
 * three tool programs fail when run with no arguments. The first test passes token arrays straight
 * to CommandLineArgumentsParser.ParseArguments. The second starts each program through the
 * Programs helper and checks its exit code and printed text.
 */
using Xunit;
using Zalnovel.Platform;

namespace Zalnovel.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The class has one named option that takes the token after it, one required positional
        /// value, and one optional positional value that defaults to "none" when no token is left
        /// for it.
        /// </summary>
        public class Arguments
        {
            [CommandLineArgument("-inputdir", "")]
            public string Input { get; set; }

            [CommandLineArgument(CommandLineArgumentFlags.Value, "")]
            public string Core { get; set; }

            [CommandLineArgument(CommandLineArgumentFlags.Value | CommandLineArgumentFlags.Optional, "", "none")]
            public string Native { get; set; }
        }

        [Fact]
        public void NamedPositionalAndOptionalArguments()
        {
            // Positional values are filled in token order wherever the named pair sits. So "core"
            // goes to Core and the trailing "-native" goes to Native as a plain value, even though
            // it starts with a dash.
            var a = CommandLineArgumentsParser.ParseArguments<Arguments>(new[] { "core", "-inputdir", "dir", "-native" });
            Assert.Equal(("dir", "core", "-native"), (a.Input, a.Core, a.Native));

            a = CommandLineArgumentsParser.ParseArguments<Arguments>(new[] { "-inputdir", "dir", "core" });
            Assert.Equal("none", a.Native);

            // A null result marks a failed parse. The three cases are a missing required
            // positional value, a missing "-inputdir" option, and more positional tokens than
            // there are positional properties.
            Assert.Null(CommandLineArgumentsParser.ParseArguments<Arguments>(new[] { "-inputdir", "dir" }));
            Assert.Null(CommandLineArgumentsParser.ParseArguments<Arguments>(new[] { "core" }));
            Assert.Null(CommandLineArgumentsParser.ParseArguments<Arguments>(new[] { "-inputdir", "dir", "core", "x", "y" }));
        }

        [Theory]
        [InlineData("mcl")]
        [InlineData("pcl")]
        [InlineData("hcl")]
        public void ProgramsWithoutArgumentsPrintUsage(string program)
        {
            var code = Programs.Run(program, "", out var output);
            Assert.Equal(1, code); // 0x70000001: the shell sees the low byte
            Assert.Contains("[ERROR] Ошибка разбора параметров командной строки", output);
            Assert.Contains(program + ".exe", output);
        }
    }
}
