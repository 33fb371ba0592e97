/*
 * Builds a wiki-markup test program and methodology document for one product from a product
 * descriptor, test case files, a requirements folder tree and an optional stand configuration.
 * Main parses the positional arguments and hands them to Run, which loads the descriptor, keeps
 * only test cases tagged with the product goal, loads the requirements, and writes six numbered
 * sections in order to the output file. Helper methods render the tag glossary, the staged test
 * sequence table, tests with no matching product requirement, and configuration tables;
 * requirement rendering goes through the extension methods on the requirements descriptor.
 * Failures map to exit codes through Fail.
 */
using Zalnovel.Diagnostics;
using Zalnovel.Io;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    public class Program
    {
        /// <summary>
        /// Runs the whole conversion and returns an exit code. The order of steps matters: the
        /// output is created with CreateNew, so any old file is deleted first, and the requirements
        /// section near the end removes entries from the test list, so sections 2 and 4, which read
        /// the full list, must come before it.
        /// </summary>
        private static int Run(CommandLineArguments args)
        {
            // загружаем файл с описанием проекта
            var productdescriptor = MetaTextParser.Load<ProductDescriptor>(args.ProductDescriptor, Terminator.Instance);
            // A descriptor that fails to load stops the run before the output file is touched.
            if (productdescriptor == null)
                return Fail(ExitCodes.InvalidProductDescriptor);
            // remove target file
            if (File.Exists(args.OutputFile))
                File.Delete(args.OutputFile);

            // Test cases come from the TestCases subfolder of the products root; if it is missing,
            // the run ends with its own exit code, after any old output file has already been
            // deleted.
            var testcasesroot = args.ProductsRoot + Path.DirectorySeparatorChar + "TestCases";
            if (!Directory.Exists(testcasesroot))
                return Fail(ExitCodes.InvalidTestCasesFolder);

            var name = productdescriptor.Name;
            var target = productdescriptor.Goal;

            var descriptors = new List<TestDescriptor>();
            // Only top-level .utx files are read, and a test is kept only when its tags contain
            // the product goal, so the goal also serves as the selection tag.
            foreach (var fileName in Directory.GetFiles(testcasesroot, "*.utx"))
            {
                var descriptor = MetaTextParser.Load<TestDescriptor>(fileName, Terminator.Instance);
                if (Select(target, descriptor.Tags))
                    descriptors.Add(descriptor);
            }

            // Loads the requirements tree recursively from the Requirements subfolder; each
            // subfolder becomes a child group.
            var requirementsroot = args.ProductsRoot + Path.DirectorySeparatorChar + "Requirements";
            var rqdescriptor = new RequirementsDescriptor();
            rqdescriptor.Load(requirementsroot);

            // The configuration is a file named by the fourth argument under Configurations; when
            // parsing yields null, section 6 keeps only its heading.
            var cfgroot = args.ProductsRoot + Path.DirectorySeparatorChar + "Configurations" + Path.DirectorySeparatorChar + args.Configuration;
            var configuration = MetaTextParser.ParseFile(cfgroot, null);

            // CreateNew throws if the file exists, which is why any old output was deleted above;
            // the document is written in code page 1251, and the writer is disposed when the block
            // ends.
            using (var w = new WikiTextWriter(File.Open(args.OutputFile, FileMode.CreateNew), Encoding.GetEncoding(1251)))
            {

                //h1
                w.WriteLine("====== ПМИ : {0} ({1}) ======", name, target);

                //logo
                w.WriteLine("{| style=\"width:80%\"; align=\"left\"");
                w.WriteLine("|-");
                // Braces for the wiki image markup are passed in as {4} and {5} because literal
                // braces in a composite format string would need escaping. {0} is the goal from
                // its third character on, so a goal of XY7 gives version 1.0.7, and a goal shorter
                // than two characters throws. The year {1} appears both in the date and on the
                // last line, the month and day are not zero-padded, and {6} is the product name in
                // upper case.
                w.WriteLine("| style=\"text-align:center\" | **АО «Северный вектор»**\\\\ \\\\ \\\\ {4}:ulr:desc:bz:logo_fabrikam_big_2_.jpg?400|{5}\\\\ \\\\ \\\\ **ПРОГРАММА И МЕТОДИКА ИСПЫТАНИЙ**\\\\ \\\\ {6} \\\\ \\\\ Версия: 1.0.{0} \\\\ Дата изменения: **{1}-{2}-{3}**\\\\ \\\\ \\\\ \\\\ Москва, {1}",
                     target.Substring(2), DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, "{{", "}}", name.ToUpper());
                w.WriteLine("|}");
                w.WriteLine();

                //Section 1
                w.WriteLine("===== 1. Введение =====");

                w.WriteLine("==== 1.1. Цель документа ====");
                w.WriteLine("Данный документ является основой для проведения тестирования продукта: {0}.", name);

                w.WriteLine("==== 1.2. Рамки документа ====");
                w.WriteLine("«Программа и методика испытаний» на этапе тестирования предназначена для полной верификации разработанного ПО на соответствие внутренним и внешним стандартам, подлежащих проверке при испытании автоматизированной системы, а также порядок испытаний и методы их контроля.");

                w.WriteLine("==== 1.3. Целевая аудитория документа ====");
                w.WriteLine("Данный документ предназначен для тестировщиков и разработчиков сервиса.");

                //Σ1

                //Section 2
                w.WriteLine("===== 2. Используемые термины и определения =====");

                // The glossary is built only from the tags of the selected tests.
                DrawTagsList(w, descriptors);

                //Σ2


                //Section 3
                w.WriteLine("===== 3. Общие положения =====");

                w.WriteLine("==== 3.1. Объект испытаний ====");

                w.WriteLine("==== 3.2. Цель испытаний  ====");
                w.WriteLine("Целью проведения приёмочных испытаний является проверка соответствия продукта требованиям, приведенным в техническом задании, и его готовности к проведению опытной эксплуатации.");

                w.WriteLine("=== Список требований к продукту ===");

                
                w.WriteLine("{| border=\"0\" style = \"width:80%; background-color: #FFFFFF; border-collapse:collapse; \"");
                // Lists only requirement groups holding at least one requirement named in the
                // product descriptor, starting at indent zero inside the table opened above.
                rqdescriptor.DrawRequirementsList(w, productdescriptor.Requirements, 0);
                w.WriteLine("|}");
                w.WriteLine();
                //Σ3

                //Section 4
                w.WriteLine("<pagebreak>");
                w.WriteLine("===== 4. Объём испытаний =====");
                w.WriteLine("==== 4.1\tПоследовательность проведения испытаний ====");

                // Tests are listed in stage order: First, Begin, unmarked or unknown stages, End,
                // Last.
                WriteTestSequence(w, SortTestDescriptors(descriptors));

                w.WriteLine();

                w.PageBreak();
                // Tests none of whose requirements appear among the product requirements are
                // listed separately, each followed by a page break.
                var tds = FilterRequirements(descriptors, productdescriptor);
                if (tds.Count > 0)
                {
                    w.WriteBoldLine("Тесты, не привязанные к требованиям:");
                    foreach (var td in tds)
                    {
                        w.WriteLine(@"  * [[ulr:productlist:testcases:" + td.Id + "]]");
                        w.PageBreak();
                    }
                }
                //Σ4


                //Section 5
                w.WriteLine("===== 5. Методика испытаний =====");
                // WriteSection removes each test from descriptors as it embeds it, so the list is
                // left reduced after this call.
                rqdescriptor.WriteSection(w, descriptors);

                //Σ5

                //Section 6
                w.WriteLine("===== 6. Приложения =====");


                if (configuration != null)
                {
                    w.WriteLine("==== 6.1. Конфигурация тестового стенда {0} ====", "Fabrikam");

                    w.WriteLine("=== 6.1.1. Состав стенда {0} ===", "Fabrikam");

                    // Under Configurations, each child node is one stand configuration, and its
                    // children become two-column key and value rows.
                    var stand = configuration.QueryNode("Configurations");
                    if (stand != null)
                    {
                        foreach (var config in stand.Nodes)
                        {
                            w.WriteLine("** Конфигурация: {0} **", config.Key);
                            w.WriteLine();
                            w.WriteLine("{|");

                            foreach (var item in config.Nodes)
                            {
                                w.WriteLine("|-");
                                w.WriteLine("|style=\"width:50%;\"| {0}", item.Key);
                                w.WriteLine("|style=\"width:50%;\"| {0}", item.KeyValue);
                            }
                            w.WriteLine("|}");
                            w.WriteLine();
                        }
                    }

                    w.WriteLine("=== 6.1.2. Настройки системы ===");

                    w.WriteLine("=== 6.1.3. Настройки продукта ===");

                    // Each child of Files describes one file and is drawn as one table per
                    // configuration.
                    var files = configuration.QueryNode("Files");
                    if (files != null)
                    {
                        foreach (var file in files.Nodes)
                        {
                            DrawFileDescription(w, file);
                            w.WriteLine();
                        }
                    }

                    w.WriteLine("=== 6.1.4. Варианты карт ===");
                    // The Cards value is written as is; if the node is missing, a warning marker
                    // is written instead.
                    var cards = configuration.QueryNode("Cards");
                    if (cards != null)
                        w.WriteLine(cards.KeyValue);
                    else
                        w.WriteLine(":!: Не заданы");
                }
                //Σ6
            }
            //Out code
            return (int)ExitCodes.Ok;
        }

        /// <summary>
        /// s1 intersect s2 is not empty
        /// </summary>
        private static bool IntersectionNotEmpty(ICollection<string> s1, ICollection<string> s2)
        {
            // Only the elements of s1 are trimmed before the lookup, so whitespace around values
            // in s2 prevents a match; an empty s1 gives false.
            foreach (var rq in s1)
                if (s2.Contains(rq.Trim()))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the tests whose requirements share nothing with the product's requirement set,
        /// in their original order; a test with no requirements is always included.
        /// </summary>
        private static List<TestDescriptor> FilterRequirements(List<TestDescriptor> descriptors, ProductDescriptor descriptor)
        {
            var rstd = new List<TestDescriptor>();
            foreach (var item in descriptors)
            {
                if (IntersectionNotEmpty(item.Requirements, descriptor.Requirements))
                    continue;

                rstd.Add(item);
            }

            return rstd;
        }

#region Draw Functions
        /// <summary>
        /// Draws one table per configuration: a header row, then, for each setting group, a
        /// full-width group row followed by one name and value row per child setting.
        /// </summary>
        private static void DrawFileDescription(WikiTextWriter w, MetaTextLine file)
        {
            w.WriteLine("**Файл {0}:**", file.Key);
            w.WriteLine();
            foreach (var config in file.Nodes)
            {
                w.WriteLine("** Конфигурация: {0} **", config.Key);
                w.WriteLine("{| style=\"width:80%\";");
                w.WriteLine("|style=\"width:50%;\"|Название");
                w.WriteLine("|style=\"width:50%;\"|Значение");

                foreach (var item in config.Nodes)
                {
                    w.WriteLine("|-");
                    w.WriteLine("! colspan=\"2\"| {0}", item.Key);
                    foreach (var child in item.Nodes)
                    {
                        w.WriteLine("|-");
                        w.WriteLine("|style=\"width:50%;\"| {0}", child.Key);
                        // Values written with surrounding quotes have them removed before output.
                        w.WriteLine("|style=\"width:50%;\"| {0}", Simplify(child.KeyValue));
                    }
                }
                w.WriteLine("|}");
                w.WriteLine();
            }
        }

        /// <summary>
        /// Removes one pair of enclosing double quotes, so a quoted abc becomes abc; text that does
        /// not both start and end with a quote is returned unchanged.
        /// </summary>
        private static string Simplify(string p)
        {
            if (p.StartsWith("\"") && p.EndsWith("\""))
                return p.Substring(1, p.Length - 2);
            return p;
        }

        /// <summary>
        /// The set drops duplicates, so a tag shared by many tests is written as a wiki section
        /// only once.
        /// </summary>
        private static void DrawTagsList(WikiTextWriter w, IEnumerable<TestDescriptor> descriptors)
        {
            var tags = new HashSet<string>();
            foreach (var descriptor in descriptors)
            {
                foreach (var tag in descriptor.Tags)
                    tags.Add(tag);
            }
            foreach (var tag in tags)
                w.WriteSection(@"ulr:productlist:tags:" + tag);
        }

        /// <summary>
        /// Сортируем чтобы все что пометили для первого теста выполнялось перем всеми остальными
        /// </summary>
        private static IEnumerable<TestDescriptor> SortTestDescriptors(IEnumerable<TestDescriptor> descriptors)
        {
            // rs first holds the First-stage tests and then receives the other groups appended in
            // order, becoming the result.
            var rs = new List<TestDescriptor>();
            var ls = new List<TestDescriptor>();
            var ms = new List<TestDescriptor>();
            var bg = new List<TestDescriptor>();
            var ed = new List<TestDescriptor>();
            // Any stage that does not match one of the four exact, case-sensitive names, including
            // null, falls into the middle group.
            foreach (var descriptor in descriptors)
            {
                switch (descriptor.Stage)
                {
                    case "First":
                        rs.Add(descriptor);
                        break;
                    case "Begin":
                        bg.Add(descriptor);
                        break;
                    case "Last":
                        ls.Add(descriptor);
                        break;
                    case "End":
                        ed.Add(descriptor);
                        break;
                    default:
                        ms.Add(descriptor);
                        break;
                }
            }
            // Appending keeps the file order within each group; for example, stages Last, none,
            // First, End come out as First, none, End, Last.
            rs.AddRange(bg);
            rs.AddRange(ms);
            rs.AddRange(ed);
            rs.AddRange(ls);
            return rs;
        }

        /// <summary>
        /// Writes a three-column table: a number link, a name link and an empty result cell per
        /// test, then one extra row per variant whose middle cell describes it and whose outer
        /// cells stay blank for marks.
        /// </summary>
        private static void WriteTestSequence(WikiTextWriter w, IEnumerable<TestDescriptor> descriptors)
        {
            w.WriteLine("{|");
            w.WriteLine(@"|№");
            w.WriteLine(@"|Название проверки");
            w.WriteLine(@"|Результат (для отметок в ходе испытаний)");

            foreach (var descriptor in descriptors)
            {
                w.WriteLine("|-");
                w.WriteLine("|[[ulr:productlist:testcases:{0}|{0}]]", descriptor.Id);
                w.WriteLine("|[[ulr:productlist:testcases:{0}|{1}]]", descriptor.Id, descriptor.Name);
                w.WriteLine("| ");
                if (descriptor.Variants != null)
                {
                    foreach (var variant in descriptor.Variants.Nodes)
                    {
                        w.WriteLine("|-");
                        w.WriteLine("| ");
                        // When the variant's Variables node has a Card entry, the row shows the
                        // card id; otherwise only the variant's value is shown.
                        var variables = variant.QueryNode("Variables");
                        if (variables != null)
                        {
                            var card = variables.QueryNode("Card");
                            if (card != null)
                            {
                                // The format indexes are swapped, so the card id comes first and
                                // the variant value second.
                                w.WriteLine("| Карта: {1}, {0}", variant.KeyValue, GetCardId(card.KeyValue));
                            }
                            else
                                w.WriteLine("| {0}", variant.KeyValue);
                        }
                        else
                            w.WriteLine("| {0}", variant.KeyValue);

                        w.WriteLine("| ");
                    }
                }
            }
            w.WriteLine("|}");
        }

        /// <summary>
        /// Returns the text before the first opening parenthesis, trimmed, so A1 (x) gives A1; with
        /// no parenthesis, or one at the first character, the text comes back unchanged.
        /// </summary>
        private static string GetCardId(string p)
        {
            var v = p.IndexOf("(", StringComparison.Ordinal);
            if (v > 0)
                return p.Substring(0, v).Trim();
            return p;
        }
#endregion

        private static bool Select(string target, ICollection<string> tags)
        {
            return tags.Contains(target);
        }

        private static int Main(string[] args)
        {
            ConsoleExtensions.SetConsoleFont("Lucida Console");
            Console.WriteLine("[ZALNOVEL] Генератор программы и методики испытаний");
            Console.WriteLine("Версия: " + BuildInfo.BuildId);
            Console.WriteLine("© 2000-2016, Zalnovel Softworks");
            Console.WriteLine();

            Console.WriteLine("Анализ параметров командной строки:");
            // Parsing returns null on failure, in which case usage is printed and Run never
            // starts.
            var arguments = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args);
            if (arguments == null)
            {
                Console.WriteLine("[ERROR] Ошибка разбора параметров командной строки");
                CommandLineArgumentsParser.PrintDocumentation<CommandLineArguments>("pcl.exe");
                return (int)ExitCodes.CommandLineArgumentsParsingError;
            }

            return Run(arguments);
        }

        /// <summary>
        /// Prints a message for the two known failure codes and returns them; Ok passes through
        /// silently, and any other code is reported as unknown and replaced by UnknownError.
        /// </summary>
        private static int Fail(ExitCodes code)
        {
            switch (code)
            {
                case ExitCodes.InvalidProductDescriptor:
                    Console.WriteLine("[ERROR] {0}", "Загрузить дескриптор не удалось");
                    return (int)code;
                case ExitCodes.InvalidTestCasesFolder:
                    Console.WriteLine("[ERROR] {0}", "Неверный путь к папке с тест-кейсами");
                    return (int)code;
                case ExitCodes.Ok:
                    return (int)code;
                default:
                    Console.WriteLine("[ERROR] Неизвестная ошибка");
                    return (int)ExitCodes.UnknownError;
            }
        }
    }
#region Miscelaneous
    /// <summary>
    /// Holds the build identifier shown in the startup banner.
    /// </summary>
    internal static class BuildInfo
    {
        public static string BuildId { get { return "20180317145522"; } }
    }
#endregion
}
