/*
 * Holds the four positional command-line values, each bound by the index in its attribute: product
 * descriptor path, output file path, products root folder, and configuration name.
 */
using Zalnovel.Platform;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    public class CommandLineArguments
    {
        [CommandLineArgument(0, "путь к файлу описателю продукта")]
        public string ProductDescriptor { get; set; }

        [CommandLineArgument(1, "путь к файлу для записи результата переобразования")]
        public string OutputFile { get; set; }

        [CommandLineArgument(2, "путь к папке с информацией по продуктам")]
        public string ProductsRoot { get; set; }

        [CommandLineArgument(3, "имя конфигурации")]
        public string Configuration { get; set; }
    }
}
