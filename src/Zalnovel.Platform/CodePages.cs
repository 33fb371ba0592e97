using System.Runtime.CompilerServices;
using System.Text;

namespace Zalnovel.Platform
{
    internal static class CodePages
    {
        // кодовая страница 1251 нужна всем программам: регистрируем её при загрузке библиотеки
        [ModuleInitializer]
        internal static void Register()
        {
            // A module initializer runs once, before other code in this assembly.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
