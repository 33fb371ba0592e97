/*
 * Fills a new T from command-line tokens using the properties marked with
 * CommandLineArgumentAttribute. Each token matching a name exactly sets that property from the
 * next token. Every other token is set aside and later handed, in order, to the positional
 * properties. A missing required argument, a trailing name with no value or an unused leftover
 * token makes ParseArguments return null. PrintDocumentation lists the arguments in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalnovel.Platform
{
    /// <summary>
    /// Разбор командной строки по свойствам, отмеченным CommandLineArgumentAttribute:
    /// именованные ("-inputdir X") берут следующий токен, позиционные - оставшиеся по порядку.
    /// </summary>
    public static class CommandLineArgumentsParser
    {
        public static T ParseArguments<T>(string[] args) where T : class, new()
        {
            var result = new T();
            var arguments = Describe<T>();
            var rest = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                // Names match the whole token case-sensitively; a name given last with no
                // following token fails the parse.
                var named = arguments.FirstOrDefault(a => a.Value.Name != null && a.Value.Name == args[i]);
                if (named.Key == null)
                    rest.Add(args[i]);
                else if (i + 1 < args.Length)
                    named.Key.SetValue(result, args[++i]);
                else
                    return null;
            }

            foreach (var argument in arguments)
            {
                if (argument.Value.Name != null)
                {
                    // A named property still null after the scan fails the parse unless it is
                    // optional; a value preset by T's constructor counts as given.
                    if (argument.Key.GetValue(result) == null && !argument.Value.IsOptional) return null;
                    continue;
                }
                // Positional properties take leftover tokens in order, so positions 0 and 1 with
                // tokens "a b" get a and b. A missing optional one gets DefaultValue.
                if (rest.Count > 0)
                {
                    argument.Key.SetValue(result, rest[0]);
                    rest.RemoveAt(0);
                }
                else if (argument.Value.IsOptional)
                    argument.Key.SetValue(result, argument.Value.DefaultValue);
                else
                    return null;
            }

            // Any leftover unmatched token rejects the whole command line.
            return rest.Count == 0 ? result : null;
        }

        public static void PrintDocumentation<T>(string exeName)
        {
            var arguments = Describe<T>();
            var usage = exeName;
            foreach (var argument in arguments)
            {
                // Named arguments print as "-name <Property>", positional ones as "<Property>",
                // and optional ones are wrapped in brackets.
                var text = argument.Value.Name != null ? argument.Value.Name + " <" + argument.Key.Name + ">" : "<" + argument.Key.Name + ">";
                usage += " " + (argument.Value.IsOptional ? "[" + text + "]" : text);
            }
            Console.WriteLine("Использование: " + usage);
            foreach (var argument in arguments)
                Console.WriteLine("  {0,-20} {1}", argument.Value.Name ?? argument.Key.Name, argument.Value.Description);
        }

        // именованные - в порядке объявления, позиционные - по позиции, затем по порядку объявления
        private static List<KeyValuePair<PropertyInfo, CommandLineArgumentAttribute>> Describe<T>()
        {
            return typeof(T).GetProperties()
                .Select(p => new KeyValuePair<PropertyInfo, CommandLineArgumentAttribute>(p, p.GetCustomAttribute<CommandLineArgumentAttribute>()))
                .Where(p => p.Value != null)
                .OrderBy(p => p.Value.Name != null ? 0 : 1)
                .ThenBy(p => p.Value.Position ?? int.MaxValue)
                .ToList();
        }
    }
}
