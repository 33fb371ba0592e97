/*
 * Runs mcl, which writes a wiki page from module descriptors, on the mcl example. One test builds
 * a local Subversion repository and working copy and commits the descriptor twice, so the page's
 * image link carries revision 2. Another runs outside a working copy with two modules in one
 * descriptor. The last checks the failure on a missing descriptor file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Zalnovel.Tests
{
    public class MclTests
    {
        /// <summary>
        /// Runs a tool in the given folder and waits for it to end. Its exit code is not checked,
        /// so a failed step shows up only through the later assertions.
        /// </summary>
        static void Svn(string tool, string arguments, string dir)
        {
            using (var p = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = dir, UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>
        /// Copies only the top-level files of the example folder and returns the path of the copied
        /// Gate.utx.
        /// </summary>
        static string CopyExample(string dir)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Programs.Root, "examples", "mcl")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return Path.Combine(dir, "Gate.utx");
        }

        [Fact]
        public void WritesThePageOfADescriptorInAWorkingCopy()
        {
            var dir = Programs.TempDir();
            Svn("svnadmin", "create repo", dir);
            Svn("svn", $"checkout -q file://{dir}/repo wc", dir);
            var wc = Path.Combine(dir, "wc");
            CopyExample(wc);
            Svn("svn", "add -q Gate.utx Eldavel.Payments.Gate.utx", wc);
            Svn("svn", "commit -q -m one", wc);
            // Changing the module descriptor before the second commit makes revision 2 the file's
            // last change, which the "rev = 2" link expects.
            File.AppendAllText(Path.Combine(wc, "Eldavel.Payments.Gate.utx"), "\tBusy\n");
            Svn("svn", "commit -q -m two", wc);
            // The update moves the working copy to the last commit before mcl reads its revision.
            Svn("svn", "update -q", wc);

            var page = Path.Combine(dir, "gate.wiki");
            // The descriptor is given as a relative name, so the run uses the working copy as its
            // working folder.
            Assert.Equal(0, Programs.Run("mcl", $"Gate.utx \"{page}\" g-12", out _, wc));
            var text = Programs.Read(page).Replace("\r", "");
            Assert.StartsWith("====== Модуль Eldavel.Payments.Gate, по цели g-12 ======\nDescription : Шлюз платежей\nПринимает заявки на оплату.\n", text);
            Assert.Contains("[[ulr:productlist:Eldavel:InterchangeFormats:Eldavel:Iso8583:g12]]", text);
            Assert.Contains("| Host\n| обязательная\n| Eldavel.Host, Eldavel.HostProxy\n", text);
            Assert.Contains("| Timeout\n| int\n| обязательная\n| 30\n", text);
            Assert.Contains("/g-12/modules/Eldavel.Payments.Gate/Payments.Gate.png rev = 2 />", text);
        }

        [Fact]
        public void OutsideAWorkingCopyThereIsNoAutomatonSection()
        {
            var dir = Programs.TempDir();
            var page = Path.Combine(dir, "gate.wiki");
            var descriptor = CopyExample(dir);
            // a second module: its page follows the first in the same file
            Programs.Write(descriptor, Programs.Read(descriptor) + "\nEldavel.Libraries.Crypto\n\tDescription : Шифрование\n");
            Assert.Equal(0, Programs.Run("mcl", $"\"{descriptor}\" \"{page}\" g-12", out _));
            var text = Programs.Read(page);
            // Outside a working copy, the automaton section is left out of the page.
            Assert.DoesNotContain("Автомат", text);
            Assert.Contains("Модуль Eldavel.Payments.Gate, по цели g-12", text);
            Assert.Contains("Модуль Eldavel.Libraries.Crypto, по цели g-12", text);
        }

        [Fact]
        public void AMissingDescriptorFails()
        {
            var dir = Programs.TempDir();
            Assert.Equal(1, Programs.Run("mcl", $"\"{dir}/none.utx\" \"{dir}/out.wiki\" g-12", out var output));
            Assert.Contains("[ERROR] Загрузить дескриптор не удалось", output);
        }
    }
}
