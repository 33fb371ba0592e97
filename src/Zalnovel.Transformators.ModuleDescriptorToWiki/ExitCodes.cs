/*
 * Exit codes: zero for Ok, and InvalidDescriptor implicitly one.
 */
namespace Zalnovel.Transformators.ModuleDescriptorToWiki {
  internal enum ExitCodes {
    Ok = 0,
    InvalidDescriptor
  }
}
