/*
 * Runs hcl on example modules and checks the files it writes into Debug/obj and the pack written
 * two folders up. Copy looks for the named module beside the folder HclTests.CopyModule returns
 * and asserts that it exists. One test checks the expanded template instances and numbered links.
 * One adds a template with no Instances section and expects exit code 1. One converts a protocol
 * module, then points the pack output into a folder that does not exist.
 */
using System.IO;
using Xunit;

namespace Zalnovel.Tests
{
    public class SchemeTests
    {
        static string Obj(string module) => Path.Combine(module, "Debug", "obj");

        static string Copy(string name)
        {
            var module = Path.Combine(Path.GetDirectoryName(HclTests.CopyModule()), name);
            Assert.True(Directory.Exists(module));
            return module;
        }

        [Fact]
        public void ExpandsTemplatesAndInstanceLinks()
        {
            var module = Copy("Scheme");
            Assert.Equal(0, HclTests.Hcl(module, "", out _));
            var scheme = Programs.Read(Path.Combine(Obj(module), "scheme.utx")).Replace("\r", "");
            // The expected head lists the expanded instances, where gate's parts appear as gate.in
            // and gate.out, and then the first numbered link.
            Assert.StartsWith("<root> : Schemes/Payments\nMain\n\tHive\n\t\tInstances\n\t\t\tlog : Logger\n\t\t\tstore : Storage\n" +
                "\t\t\tgate.in : Listener\n\t\t\t\tWait : 60\n\t\t\tgate.out : Sender\n\t\tLinks\n\t\t\t01 : directed\n", scheme);
            Assert.Contains("\t\t\t02 : directed\n\t\t\t\tFrom : gate.in\n\t\t\t\tTo : gate.out\n\t\t\t\tRole : data\n", scheme);
            Assert.Contains("\t\t\t03 : directed\n\t\t\t\tTo : gate\n\t\t\t\tFrom : log\n\t\t\t\tRole : writer\n", scheme);
            // EndsWith has no trailing newline here because the scheme file ends right after the
            // last link's Role value.
            Assert.EndsWith("\t\t\t04 : directed\n\t\t\t\tTo : store\n\t\t\t\tFrom : log\n\t\t\t\tRole : store", scheme);
            Assert.EndsWith("\tGoal : g-12", Programs.Read(Path.Combine(Obj(module), "module.utx")));
            // The whole expanded scheme must appear unchanged inside the pack two folders above
            // the module.
            Assert.Contains(scheme, Programs.Read(Path.Combine(module, "..", "..", "gate.pack")).Replace("\r", ""));
        }

        [Fact]
        public void ATemplateWithoutInstancesIsReported()
        {
            var module = Copy("Scheme");
            // The template has Properties but no Instances section, which hcl reports as an error.
            File.WriteAllText(Path.Combine(module, "Templates", "Broken.utx"), "Template\n\tProperties\n\t\tTimeout : 30\n");
            var scheme = Path.Combine(module, "scheme.utx");
            // Adds an instance of Broken to the hive's instance list so that hcl has to expand
            // that template.
            File.WriteAllText(scheme, File.ReadAllText(scheme).Replace("\t\tInstances\n", "\t\tInstances\n\t\t\tbad : Broken\n"));
            Assert.Equal(1, HclTests.Hcl(module, "", out var output));
            Assert.Contains("[ERROR] Could not find Instances section in scheme template Broken.utx!", output);
            // the hive's other templates are still expanded
            Assert.Contains("\t\t\tgate.in : Listener\n", Programs.Read(Path.Combine(Obj(module), "scheme.utx")).Replace("\r", ""));
        }

        [Fact]
        public void ConvertsAProtocol()
        {
            var module = Copy("Proto");
            Assert.Equal(0, HclTests.Hcl(module, "", out _));
            Assert.Equal("Proto\n\tDescription : Протокол обмена\n\tGoal : g-12", Programs.Read(Path.Combine(Obj(module), "module.utx")).Replace("\r", ""));
            // The protocol file must reach obj unchanged; the comparison keeps line endings,
            // unlike the other checks.
            Assert.Equal(File.ReadAllText(Path.Combine(module, "proto.utx")), File.ReadAllText(Path.Combine(Obj(module), "proto.utx")));

            // a pack that the packer can't write fails the run
            Assert.NotEqual(0, Programs.Run("hcl", $"-mode m -inputdir \"{module}\" -output \"{module}/none/proto.pack\" \"{Programs.Bin}/core\"", out var output));
            // The run calls hcl directly with an -output path under a missing folder, and the
            // packer's nonzero code is reported on the console.
            Assert.Contains("[ERROR] Упаковщик завершился с кодом", output);
        }
    }
}
