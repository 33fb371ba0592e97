/*
 * Binds command-line input to properties: "-mode", "-inputdir" and "-output" each name a switch,
 * and two more values are flagged as Value, the second also as Optional.
 */
using Zalnovel.Model;
using Zalnovel.Ai;
using Zalnovel.Platform;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// Command line arguments.
  /// </summary>
  public class CommandLineArguments
  {
    [CommandLineArgument("-mode", "")]
    public string Mode { get; set; }
    [CommandLineArgument("-inputdir", "")]
    public string Input { get; set; }
    [CommandLineArgument("-output", "")]
    public string Output { get; set; }

    /// <summary>
    /// Flagged as a Value instead of a named switch like "-mode".
    /// </summary>
    [CommandLineArgument(CommandLineArgumentFlags.Value, "")]
    public string CorePath { get; set; }
    [CommandLineArgument(CommandLineArgumentFlags.Value | CommandLineArgumentFlags.Optional, "", "")]
    public string Native { get; set; }
  }
}
