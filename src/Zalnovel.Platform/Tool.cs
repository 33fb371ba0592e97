using System;
using System.Diagnostics;
using System.IO;

namespace Zalnovel.Platform
{
    /// <summary>
    /// Runs external toolchain programs synchronously.
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// Запускает программу тулчейна, ждёт её завершения и выводит её вывод.
        /// Если программы "name.exe" нет, а есть "name" (apphost .NET, скрипт), запускается она.
        /// </summary>
        public static int Execute(string fileName, string arguments)
        {
            // For example, a missing "bin/tool.exe" falls back to an existing "bin/tool".
            if (!File.Exists(fileName) && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(fileName.Substring(0, fileName.Length - 4)))
                fileName = fileName.Substring(0, fileName.Length - 4);

            // Only standard output is redirected; standard error still goes straight to this
            // console.
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child. The text appears only after the child closes its output.
                Console.Write(process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
