/*
 * Finds the repository root by walking up from the test output folder, then starts toolchain
 * binaries from its bin folder. It captures their standard output and returns their exit codes.
 * The temp-folder and file helpers read and write text in code page 1251, which needs the provider
 * registered in the static constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Zalnovel.Tests
{
    /// <summary>
    /// Runs a built program of the toolchain folder (bin/ at the repository root) as a process.
    /// </summary>
    static class Programs
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        /// <summary>
        /// Climbs one folder at a time until the solution file is found. If there is none,
        /// GetDirectoryName finally returns null and Path.Combine throws.
        /// </summary>
        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Zalnovel.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Without this provider, .NET cannot create code page 1251, so Read, Write and any hcl Run
        /// would throw.
        /// </summary>
        static Programs() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public static int Run(string program, string arguments, out string output, string workingDirectory = null)
        {
            var info = new ProcessStartInfo(Path.Combine(Bin, program), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Root,
                // hcl writes its console in code page 1251
                StandardOutputEncoding = program == "hcl" ? Encoding.GetEncoding(1251) : Encoding.UTF8
            };
            using (var p = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall
                // the child while the test waits for it.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string TempDir()
        {
            // A GUID name gives each call its own folder, so parallel tests do not share files.
            // Nothing here deletes the folders.
            var dir = Path.Combine(Path.GetTempPath(), "zalnovel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Encoding.GetEncoding(1251));
        }

        public static string Read(string path)
        {
            return File.ReadAllText(path, Encoding.GetEncoding(1251));
        }
    }
}
