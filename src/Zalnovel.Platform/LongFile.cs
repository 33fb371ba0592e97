using System.IO;
using System.Text;

namespace Zalnovel.Platform
{
    /// <summary>
    /// Файловые операции для длинных путей; в .NET длинные пути поддерживают обычные вызовы File.
    /// </summary>
    public static class LongFile
    {
        /// <summary>
        /// These are thin wrappers. Without overwrite, File.Copy throws when the target exists.
        /// </summary>
        public static void Copy(string source, string target)
        {
            File.Copy(source, target);
        }

        public static void Copy(string source, string target, bool overwrite)
        {
            File.Copy(source, target, overwrite);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Whether a byte order mark is written depends on the encoding passed in.
        /// </summary>
        public static void WriteAllText(string path, string text, Encoding encoding)
        {
            File.WriteAllText(path, text, encoding);
        }
    }
}
