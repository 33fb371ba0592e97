/*
 * Turns a module descriptor file into wiki markup. Main parses the arguments and calls Run. Run
 * parses the descriptor with diagnostics silenced, deletes the output file, and appends one
 * section per top-level entry except the one keyed "<root>". Each section holds a header, then the
 * description, protocols, dependencies and loader settings found among its child nodes, then an
 * automaton block read from the descriptor's Subversion working copy. Every section reopens the
 * output in append mode, so the initial deletion is what keeps earlier runs out of the file.
 */
using System;
using System.IO;
using System.Text;
using Zalnovel.Diagnostics;
using Zalnovel.Io;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using SharpSvn;

namespace Zalnovel.Transformators.ModuleDescriptorToWiki {
  public class Program {
    private static int Run(CommandLineArguments args) {
      var fname = args.ModuleDescriptor;
      // Parse errors go to Terminator, so none are printed. A null root is the only failure
      // signal, and it yields exit code 1 through Fail.
      var root  = MetaTextParser.ParseFile(fname, Terminator.Instance);
      if (root != null) {
        File.Delete(args.Output);
        foreach (var line in root.Nodes) {
          if (line.Key != "<root>") {
            // The descriptor path is made absolute first, so the working-copy lookup and the .utx
            // check use the descriptor's own directory.
            ExportDescriptor(line, Path.GetDirectoryName(Path.GetFullPath(fname)), args.Output, args.Goal);
          }
        }

        return 0;
      }

      return Fail(ExitCodes.InvalidDescriptor);
    }

    private static void ExportDescriptor(MetaTextLine l, string root, string p, string goal) {
      // Append mode creates the file if it is missing and adds after earlier modules. Text is
      // encoded with code page 1251.
      using (var w = new WikiTextWriter(File.Open(p, FileMode.Append), Encoding.GetEncoding(1251))) {
        w.WriteHeader("Модуль " + l.Key + ", по цели " + goal);

        WriteDescription(w, l.QueryNode("Description"));

        var protocols = l.QueryNode("Protocols");
        if (protocols != null) {
          WriteProtocols(w, protocols);
        }

        var dependencies = l.QueryNode("Dependencies");
        if (dependencies != null) {
          WriteDependencies(w, dependencies);
        }

        var connections = l.QueryNode("Connections");
        var properties  = l.QueryNode("Properties");
        // The loader-settings heading appears only if at least one of the two nodes exists. Each
        // table then adds its own subheading only when it has children.
        if ((connections != null) || (properties != null)) {
          w.WriteLine("==== Настройки загрузчика ====");
          if (connections != null) {
            WriteConnections(w, connections);
            w.WriteLine();
          }

          if (properties != null) {
            WriteProperties(w, properties);
            w.WriteLine();
          }
        }

        using (var wcc = new SvnWorkingCopyClient()) {
          SvnWorkingCopyVersion version;
          // The automaton block is written only when GetVersion succeeds. rev is the End of the
          // reported version.
          if (wcc.GetVersion(root, out version)) {
            var rev = version.End;

            w.WriteLine("====== Автомат ======");
            var folder = l.Key;
            // A .utx file named after the module key, next to the descriptor, selects the image
            // link. Dots in the key become path separators, so key A.B gives A/B, and a fixed
            // prefix is stripped for the image name.
            if (File.Exists(root + Path.DirectorySeparatorChar + folder + ".utx")) {
              w.WriteLine("<svngraph path=svn://svn.example/payments/{0}/{1}/modules/{2}/{3}.png rev = {4} />", l.Key.Replace(".", "/"), goal, folder, l.Key.Replace("Eldavel.", ""), rev);
            }
            else {
              // Without a .utx file, only keys starting with a fixed library prefix get the fixed
              // explanatory sentence; other modules get just the heading.
              if (folder.StartsWith("Eldavel.Libraries")) {
                w.WriteLine("Автомат модуля вырожденный (организован по принципу \'ромашка\' - одно состояние и петли на необходимый по сценарию набор активаторов).");
              }
            }
          }
        }
      }
    }

    private static void WriteProperties(WikiTextWriter w, MetaTextLine properties) {
      if (properties.Nodes.Count > 0) {
        w.WriteLine("===== Свойства =====");
        w.WriteLine("{|");
        w.WriteLine("|Имя");
        w.WriteLine("|Тип");
        w.WriteLine("|Характер");
        w.WriteLine("|Умолчание");
        foreach (var c in properties.Nodes) {
          w.WriteLine("|-");
          w.WriteLine("| {0}", c.Key);
          w.WriteLine("| {0}", DetectType(c.QueryNode("Type")));
          // Any KeyValue other than exactly "mandatory", including an empty one, is shown as
          // optional.
          w.WriteLine("| {0}", c.KeyValue == "mandatory" ? "обязательная" : "опциональная");
          w.WriteLine("| {0}", DetectDefaultValue(c.QueryNode("Default")));
        }

        w.WriteLine("|}");
      }
    }

    /// <summary>
    /// A missing node becomes an empty cell, so every row keeps the same column count.
    /// </summary>
    private static string DetectDefaultValue(MetaTextLine l) {
      return l != null ? l.KeyValue : "";
    }

    private static string DetectType(MetaTextLine l) {
      return l != null ? l.KeyValue : "";
    }

    private static void WriteConnections(WikiTextWriter w, MetaTextLine connections) {
      if (connections.Nodes.Count > 0) {
        w.WriteLine("===== Связи =====");
        w.WriteLine("{|");
        w.WriteLine("|Имя");
        w.WriteLine("|Характер");
        w.WriteLine("|Допустимые объекты для подключения");
        foreach (var c in connections.Nodes) {
          w.WriteLine("|-");
          w.WriteLine("| {0}", c.Key);
          w.WriteLine("| {0}", c.KeyValue == "mandatory" ? "обязательная" : "опциональная");
          w.WriteLine("| {0}", ListTypes(c.QueryNode("Type")));
        }

        w.WriteLine("|}");
      }
    }

    /// <summary>
    /// Prefixes each child key with ", " and then cuts the first two characters. Keys X and Y build
    /// ", X, Y" and return "X, Y". A null or childless node gives "".
    /// </summary>
    private static string ListTypes(MetaTextLine l) {
      String result = "";
      if (l != null) {
        foreach (var at in l.Nodes) {
          result = result + ", " + at.Key;
        }

        if (result.Length > 2) {
          return result.Substring(2);
        }
      }

      return result;
    }

    /// <summary>
    /// The head line's Value is written only when its KeyValue is non-empty. Every child's Value
    /// follows, one per line.
    /// </summary>
    private static void WriteDescription(WikiTextWriter w, MetaTextLine l) {
      if (l != null) {
        if (!string.IsNullOrEmpty(l.KeyValue))
          w.WriteLine(l.Value);

        foreach (var line in l.Nodes)
          w.WriteLine(line.Value);
      }
    }

    private static void WriteDependencies(WikiTextWriter w, MetaTextLine line) {
      w.WriteLine("===== Зависимости =====");
      foreach (var l in line.Nodes) {
        // Dots in each dependency key become colons in the link path, so A.B gives A:B.
        w.WriteLine("  * [[ulr:productlist:" + l.Key.Replace(".", ":") + "]]");
      }
    }

    private static void WriteProtocols(WikiTextWriter w, MetaTextLine line) {
      w.WriteLine("===== Протоколы =====");
      foreach (var l in line.Nodes) {
        w.WriteLine("  * [[ulr:productlist:Eldavel:InterchangeFormats:" + l.Key.Replace(".", ":") + ":g" + l.KeyValue + "]]");
      }
    }

    /// <summary>
    /// Returns a fixed nonzero code when argument parsing yields null, and Run's result otherwise.
    /// </summary>
    private static int Main(string[] args) {
      ConsoleExtensions.SetConsoleFont("Lucida Console");
      Console.WriteLine("[ZALNOVEL] Компилятор MCL");
      Console.WriteLine("Версия: " + BuildInfo.BuildId);
      Console.WriteLine("© 2000-2016, Zalnovel Softworks");
      Console.WriteLine();

      Console.WriteLine("Анализ параметров командной строки:");
      var arguments = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args);
      if (arguments == null) {
        Console.WriteLine("[ERROR] Ошибка разбора параметров командной строки");
        CommandLineArgumentsParser.PrintDocumentation<CommandLineArguments>("mcl.exe");
        return 0x70000001;
      }

      return Run(arguments);
    }

    /// <summary>
    /// Maps a code to the process exit value, printing an error line for every code except Ok.
    /// </summary>
    private static int Fail(ExitCodes code) {
      switch (code) {
        case ExitCodes.InvalidDescriptor:
          Console.WriteLine("[ERROR] {0}", "Загрузить дескриптор не удалось");
          return 1;

        case ExitCodes.Ok:
          return 0;

        default:
          Console.WriteLine("[ERROR] Неизвестная ошибка");
          return 0x70000000;
      }
    }
  }
}
