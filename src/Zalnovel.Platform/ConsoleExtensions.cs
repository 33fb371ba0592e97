/*
 * Sets the console font face through the kernel32 console API on Windows and does nothing on other
 * systems.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalnovel.Platform
{
    public static class ConsoleExtensions
    {
        /// <summary>
        /// Sequential Unicode layout of the native console font structure, with the face name
        /// marshalled as a fixed 32-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ConsoleFontInfoEx
        {
            public uint Size;
            public uint Font;
            public short FontWidth;
            public short FontHeight;
            public int FontFamily;
            public int FontWeight;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FaceName;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetCurrentConsoleFontEx(IntPtr output, bool maximumWindow, ref ConsoleFontInfoEx font);

        /// <summary>
        /// Устанавливает шрифт консоли (только Windows; на других системах шрифт задаёт терминал).
        /// </summary>
        public static void SetConsoleFont(string name)
        {
            if (!OperatingSystem.IsWindows()) return;
            var font = new ConsoleFontInfoEx { FaceName = name, FontHeight = 14 };
            // The native call needs Size to hold the structure's size, taken here from the
            // marshalled layout.
            font.Size = (uint)Marshal.SizeOf(font);
            // -11 is the standard output handle; the font height is fixed at 14.
            SetCurrentConsoleFontEx(GetStdHandle(-11), false, ref font);
        }
    }
}
