/*
 * Exposes a fixed build identifier as a read-only static string property.
 */
namespace Zalnovel.Tools.HCL
{
  static class BuildInfo
  {
    public static string BuildId { get { return "20180317145518"; } }
  }
}
