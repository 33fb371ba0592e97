/*
 * Supplies a fixed build identifier, which Main prints at startup.
 */
namespace Zalnovel.Transformators.ModuleDescriptorToWiki {
  internal static class BuildInfo {
    public static string BuildId {
      get {
        return "20180317145519";
      }
    }
  }
}
