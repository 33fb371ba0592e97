/*
 * Maps positional arguments 0, 1 and 2 to the descriptor path, the output file and the goal.
 */
using Zalnovel.Platform;

namespace Zalnovel.Transformators.ModuleDescriptorToWiki {
  public class CommandLineArguments {
    [CommandLineArgument(0, "Путь к описателю модуля")]
    public string ModuleDescriptor { get; set; }

    [CommandLineArgument(1, "Путь к выходному файлу")]
    public string Output { get; set; }


    [CommandLineArgument(2, "Цель")]
    public string Goal { get; set; }
  }
}
